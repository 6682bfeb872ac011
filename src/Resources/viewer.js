/*
 * Tablet viewer. Pairs with the PC's 8-digit code (POST /api/pair), then long-polls
 * /api/frame?after=N&wait=1 with the bearer token and shows each JPEG as it arrives: 204 means
 * nothing new yet, 409 that the PC is still preparing capture, 401 sends the tablet back to the
 * code and 410 means the PC ended the session. When the PC allows touch, taps and swipes on the
 * picture become clicks and scrolls at the same spot (POST /api/input).
 */
'use strict';

(function () {
  var token = '';
  var sequence = 0;
  var allowTouch = false;
  // Bumped whenever a session starts or ends, so loops of an older session stop by themselves.
  var session = 0;
  var frameUrl = '';

  var $ = function (id) { return document.getElementById(id); };
  var sleep = function (ms) { return new Promise(function (done) { setTimeout(done, ms); }); };

  function show(view) {
    ['pair', 'screen', 'ended'].forEach(function (id) { $(id).hidden = id !== view; });
  }

  function readError(response, fallback) {
    return response.json().then(function (data) { return data && data.error ? data.error : fallback; }, function () { return fallback; });
  }

  function authorized(path, options) {
    options = options || {};
    options.headers = options.headers || {};
    options.headers.Authorization = 'Bearer ' + token;
    options.cache = 'no-store';
    return fetch(path, options);
  }

  function backToCode(message) {
    session++;
    token = '';
    show('pair');
    $('pair-message').textContent = message || '';
    $('code').value = '';
    $('code').focus();
  }

  function ended(message) {
    session++;
    token = '';
    $('ended-message').textContent = message;
    show('ended');
  }

  function notice(text) {
    $('screen-message').textContent = text;
    $('screen-message').hidden = !text;
  }

  function pair(event) {
    event.preventDefault();
    var code = $('code').value.replace(/\D/g, '');
    if (code.length !== 8) { $('pair-message').textContent = '8자리 숫자 코드를 입력하세요.'; return; }
    $('pair-button').disabled = true;
    $('pair-message').textContent = '';
    fetch('/api/pair', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ code: code }),
      cache: 'no-store'
    }).then(function (response) {
      if (response.status !== 200) {
        return readError(response, '연결하지 못했습니다. 다시 시도하세요.').then(function (text) { $('pair-message').textContent = text; });
      }
      return response.json().then(function (data) { start(data.token); });
    }, function () {
      $('pair-message').textContent = 'PC에 연결하지 못했습니다. USB 케이블과 PC의 TabletBridge를 확인하세요.';
    }).then(function () { $('pair-button').disabled = false; });
  }

  function start(newToken) {
    token = newToken;
    sequence = 0;
    allowTouch = false;
    var id = ++session;
    show('screen');
    notice('PC 화면을 준비하는 중입니다…');
    frames(id);
    status(id);
  }

  async function frames(id) {
    while (id === session) {
      var response, blob = null;
      try {
        response = await authorized('/api/frame?after=' + sequence + '&wait=1');
        if (response.status === 200) blob = await response.blob();
      } catch (e) {
        if (id !== session) return;
        notice('PC와 연결이 끊겼습니다. 다시 연결하는 중…');
        await sleep(1000);
        continue;
      }
      if (id !== session) return;
      if (blob) {
        sequence = Number(response.headers.get('X-Frame-Sequence')) || sequence;
        var old = frameUrl;
        frameUrl = URL.createObjectURL(blob);
        $('frame').src = frameUrl;
        if (old) URL.revokeObjectURL(old);
        notice('');
      } else if (response.status === 204) {
        // The server already waited for a new frame; ask again at once.
      } else if (response.status === 409) {
        notice('PC 화면을 준비하는 중입니다…');
        await sleep(500);
      } else if (response.status === 401) {
        backToCode('연결이 끝났습니다. PC에 표시된 새 연결 코드를 입력하세요.');
      } else if (response.status === 410) {
        ended(await readError(response, 'PC에서 연결을 종료했습니다.'));
      } else {
        await sleep(1000);
      }
    }
  }

  // Touch permission can be switched on the PC at any time, so it is read again every few
  // seconds.
  async function status(id) {
    while (id === session) {
      try {
        var response = await authorized('/api/status');
        // The PC's stop notice (410) may reach this request first, and the PC goes away after it.
        if (response.status === 410) {
          if (id === session) ended(await readError(response, 'PC에서 연결을 종료했습니다.'));
          return;
        }
        if (response.status === 200) {
          var data = await response.json();
          allowTouch = !!data.allowTouch;
        }
      } catch (e) { }
      await sleep(3000);
    }
  }

  // Position of a point as fractions of the picture itself, leaving out the bars object-fit adds;
  // null outside the picture.
  function position(clientX, clientY) {
    var image = $('frame');
    if (!image.naturalWidth) return null;
    var box = image.getBoundingClientRect();
    var scale = Math.min(box.width / image.naturalWidth, box.height / image.naturalHeight);
    var width = image.naturalWidth * scale, height = image.naturalHeight * scale;
    var x = (clientX - box.left - (box.width - width) / 2) / width;
    var y = (clientY - box.top - (box.height - height) / 2) / height;
    return x < 0 || x > 1 || y < 0 || y > 1 ? null : { x: x, y: y };
  }

  function input(kind, point, delta) {
    if (!allowTouch || !token || !point) return;
    authorized('/api/input', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json' },
      body: JSON.stringify({ kind: kind, x: point.x, y: point.y, delta: delta })
    }).then(function (response) {
      if (response.status === 403) { allowTouch = false; }
    }, function () { });
  }

  // Wheel delta is sent as Windows counts it: positive turns the wheel away from the user, which
  // scrolls up, while the browser's deltaY is positive for scrolling down.
  // A wheel reporting lines (deltaMode 1) counts about 40 px a line.
  function wheelDelta(event) {
    var pixels = event.deltaMode === 1 ? event.deltaY * 40 : event.deltaY;
    return Math.max(-120, Math.min(120, Math.round(-pixels)));
  }

  var swipeY = null, swipePoint = null;

  function touchStart(event) {
    if (event.touches.length !== 1) return;
    swipeY = event.touches[0].clientY;
    swipePoint = position(event.touches[0].clientX, swipeY);
  }

  // Each 40 px of finger travel sends one wheel notch at the point where the swipe began; moving
  // the finger up scrolls the page down, as on the tablet itself.
  function touchMove(event) {
    if (swipeY === null || event.touches.length !== 1) return;
    var moved = event.touches[0].clientY - swipeY;
    if (Math.abs(moved) < 40) return;
    swipeY = event.touches[0].clientY;
    input('scroll', swipePoint, moved > 0 ? 120 : -120);
  }

  function disconnect() {
    var oldToken = token;
    if (!oldToken) return;
    ended('연결을 종료했습니다. 다시 연결하려면 PC에 표시된 새 연결 코드를 입력하세요.');
    fetch('/api/disconnect', {
      method: 'POST',
      headers: { 'Content-Type': 'application/json', Authorization: 'Bearer ' + oldToken },
      body: JSON.stringify({ intentional: true }),
      cache: 'no-store'
    }).catch(function () { });
  }

  document.addEventListener('DOMContentLoaded', function () {
    $('pair-form').addEventListener('submit', pair);
    $('frame').addEventListener('click', function (event) { input('click', position(event.clientX, event.clientY), 0); });
    $('frame').addEventListener('wheel', function (event) {
      event.preventDefault();
      input('scroll', position(event.clientX, event.clientY), wheelDelta(event));
    }, { passive: false });
    $('frame').addEventListener('touchstart', touchStart, { passive: true });
    $('frame').addEventListener('touchmove', touchMove, { passive: true });
    $('frame').addEventListener('touchend', function () { swipeY = null; });
    $('disconnect').addEventListener('click', disconnect);
    $('again').addEventListener('click', function () { backToCode(''); });
    show('pair');
    $('code').focus();
  });
})();
