/*
 * Custom-painted control that draws the guide picture for the current setup step with a caption
 * below it. OnPaint lays out a tinted panel in 96-DPI units and draws a 240-unit-wide scene built
 * from the Pc and Tablet helpers, chosen by the Scene string. It then restores the transform and
 * draws Caption underneath the picture.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TabletBridge {
 internal sealed class GuideIllustration:Control {
  /// <summary>
  /// Both fields are read on every paint. Scene is matched by exact string, and any value OnPaint
  /// does not name falls through to the PC-and-tablet picture with the elbow line.
  /// </summary>
  public string Scene="method";public string Caption="PC 화면을 태블릿으로";
  public GuideIllustration(){DoubleBuffered=true;BackColor=Color.White;Dock=DockStyle.Fill;MinimumSize=new Size(150,220);}
  /// <summary>
  /// Draws a round-capped polyline; every caller passes two or three points.
  /// </summary>
  private static void Line(Graphics g,Color c,float width,params PointF[] points){using(var p=new Pen(c,width){StartCap=LineCap.Round,EndCap=LineCap.Round})g.DrawLines(p,points);}
  /// <summary>
  /// Every coordinate is the base design times scale, so scale 1.25 turns the 120 by 80 monitor
  /// into 150 by 100, with the stand and base below it.
  /// </summary>
  private static void Pc(Graphics g,float x,float y,float scale){
   WizardTheme.FillRound(g,WizardTheme.Navy,new RectangleF(x,y,120*scale,80*scale),8*scale);
   WizardTheme.FillRound(g,Color.FromArgb(211,240,234),new RectangleF(x+7*scale,y+7*scale,106*scale,65*scale),4*scale);
   Line(g,WizardTheme.Navy,5*scale,new PointF(x+60*scale,y+83*scale),new PointF(x+60*scale,y+98*scale));
   Line(g,WizardTheme.Navy,5*scale,new PointF(x+38*scale,y+100*scale),new PointF(x+82*scale,y+100*scale));
   WizardTheme.FillRound(g,Color.White,new RectangleF(x+18*scale,y+20*scale,36*scale,40*scale),4*scale);
   WizardTheme.FillRound(g,Color.FromArgb(90,185,165),new RectangleF(x+63*scale,y+20*scale,38*scale,10*scale),3*scale);
   WizardTheme.FillRound(g,Color.FromArgb(157,215,201),new RectangleF(x+63*scale,y+38*scale,30*scale,8*scale),3*scale);
  }
  private static void Tablet(Graphics g,float x,float y,float scale,bool permission){
   WizardTheme.FillRound(g,WizardTheme.Navy,new RectangleF(x,y,94*scale,130*scale),11*scale);
   WizardTheme.FillRound(g,Color.White,new RectangleF(x+6*scale,y+10*scale,82*scale,108*scale),5*scale);
   using(var b=new SolidBrush(Color.FromArgb(132,159,171)))g.FillEllipse(b,x+43*scale,y+121*scale,7*scale,3*scale);
   if(permission){
    WizardTheme.FillRound(g,Color.FromArgb(230,245,240),new RectangleF(x+13*scale,y+32*scale,68*scale,51*scale),5*scale);
    // The font size multiplies in the horizontal scale of the current world transform and the
    // 96/72 point-to-pixel ratio, with a floor of 5. For example, scale 1.1 under a transform of
    // 1.5 gives 8*1.1*1.5*96/72 = 17.6 pixels.
    float transformScale;using(var mx=g.Transform)transformScale=mx.Elements[0];using(var f=new Font("맑은 고딕",Math.Max(5,8*scale*transformScale*96/72),FontStyle.Bold,GraphicsUnit.Pixel))WizardTheme.Text(g,"이 PC 허용",f,WizardTheme.Ink,new Rectangle((int)(x+15*scale),(int)(y+42*scale),(int)(64*scale),(int)(19*scale)),TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine);
    WizardTheme.FillRound(g,WizardTheme.Accent,new RectangleF(x+32*scale,y+65*scale,42*scale,11*scale),3*scale);
   }else{
    WizardTheme.FillRound(g,Color.FromArgb(212,242,232),new RectangleF(x+15*scale,y+25*scale,64*scale,28*scale),4*scale);
    WizardTheme.FillRound(g,Color.FromArgb(231,237,244),new RectangleF(x+15*scale,y+62*scale,29*scale,36*scale),4*scale);
    WizardTheme.FillRound(g,Color.FromArgb(222,231,239),new RectangleF(x+50*scale,y+62*scale,29*scale,36*scale),4*scale);
   }
  }
  protected override void OnPaint(PaintEventArgs e){
   // The client size is converted to 96-DPI units before the DPI scale is applied. The panel
   // height is HeightDips-35 clamped to 220..300 and sits slightly above centre, so a
   // 400-unit-tall control gets h=300 and y=34. The zoom fits the scene into the panel, so
   // width 300 and h 300 give min(1.15, 1.04)=1.04.
   var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;float s=DpiFonts.LayoutDpi(this)/96f;int WidthDips=(int)(ClientSize.Width/s),HeightDips=(int)(ClientSize.Height/s);g.ScaleTransform(s,s);int h=Math.Min(300,Math.Max(220,HeightDips-35)),y=Math.Max(8,(HeightDips-h)/2-16);WizardTheme.FillRound(g,Color.FromArgb(240,248,246),new RectangleF(4,y,WidthDips-8,h),16);var state=g.Save();float zoom=Math.Min((WidthDips-24)/240f,(h-60)/230f);g.TranslateTransform((WidthDips-240*zoom)/2,y+18);g.ScaleTransform(zoom,zoom);
   if(Scene=="authorize")Tablet(g,72,20,1.1f,true);
   else if(Scene=="prepare"){Pc(g,45,42,1.25f);using(var p=new Pen(WizardTheme.Accent,6){StartCap=LineCap.Round,EndCap=LineCap.Round}){g.DrawLine(p,105,70,105,117);g.DrawLine(p,87,104,105,121);g.DrawLine(p,105,121,124,103);}}
   else{Pc(g,12,31,1);Tablet(g,144,89,.83f,false);
   if(Scene=="network"){using(var p=new Pen(WizardTheme.Accent,4)){g.DrawArc(p,125,19,80,58,205,130);g.DrawArc(p,142,34,47,34,205,130);}using(var b=new SolidBrush(WizardTheme.Accent))g.FillEllipse(b,161,62,8,8);}
   else if(Scene=="display"){Line(g,WizardTheme.Accent,4,new PointF(92,142),new PointF(139,142));Line(g,WizardTheme.Accent,4,new PointF(127,132),new PointF(139,142),new PointF(127,152));}
   else{Line(g,WizardTheme.Accent,5,new PointF(72,138),new PointF(72,179),new PointF(142,179));WizardTheme.FillRound(g,WizardTheme.Accent,new RectangleF(134,173,12,12),2);}
   // This is not an else branch: the check badge is drawn on top of the elbow-line picture used
   // for scenes other than network and display.
   if(Scene=="connected"){using(var b=new SolidBrush(WizardTheme.Accent))g.FillEllipse(b,177,60,35,35);using(var p=new Pen(Color.White,4))g.DrawLines(p,new PointF[]{new PointF(185,77),new PointF(192,84),new PointF(204,70)});}
  }
   // Restoring the saved state drops the scene zoom and offset, so the caption is laid out in
   // plain 96-DPI units near the panel bottom.
   g.Restore(state);using(var f=WizardTheme.UiFont(this,9,FontStyle.Bold))WizardTheme.Text(g,Caption,f,WizardTheme.Accent,new Rectangle(13,y+h-46,WidthDips-26,36),TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak);
  }
 }
}
