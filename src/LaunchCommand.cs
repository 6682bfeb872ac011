/*
 * Says what the command line asked this launch of the app to do, so MainForm's Shown handler can
 * choose between connecting the saved tablet, starting guided repair, staying hidden for an update
 * check, or simply showing the wizard. --background is what the Windows startup entry passes
 * (RegisterStartup), and that entry exists to connect the saved tablet when the PC starts.
 * --update-check and --repair are the arguments for a launch made only to check for a new version
 * or to open guided repair; this program never passes them itself.
 */
using System;

namespace TabletBridge.Bridge
{
    internal sealed class LaunchCommand
    {
        /// <summary>
        /// "ConnectSaved", "UpdateCheck", "Repair", or "" for an ordinary launch.
        /// </summary>
        public string Kind { get; private set; } = "";

        /// <summary>
        /// True when the launch is only for the update check, so the window stays hidden.
        /// </summary>
        public bool UpdateCheckOnly { get { return Kind == "UpdateCheck"; } }

        /// <summary>
        /// Parses this process's arguments; the first one it knows decides the kind. The first
        /// element of GetCommandLineArgs is the program itself and is skipped.
        /// </summary>
        public static LaunchCommand Current()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--background": return new LaunchCommand { Kind = "ConnectSaved" };
                    case "--update-check": return new LaunchCommand { Kind = "UpdateCheck" };
                    case "--repair": return new LaunchCommand { Kind = "Repair" };
                }
            }
            return new LaunchCommand();
        }
    }
}
