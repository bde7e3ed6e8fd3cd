/*
 * Shows a Discord Rich Presence for a game and lets other local processes change it over a named
 * pipe. Main takes a named mutex so a second copy exits, connects the shared client, sets a
 * starting presence, then runs the pipe listener on a background task. The main thread checks
 * every three seconds and ends the process once no process with the watched name is running. Each
 * pipe connection sends one line, which HandleCommand splits into the four arguments of
 * SetPresence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DiscordRPC;
using System.Text.RegularExpressions;

namespace RPC
{
    static class Program
    {
        /// <summary>
        /// Main sets this before the first SetPresence call and before the pipe task starts, since
        /// both use it.
        /// </summary>
        private static DiscordRpcClient Client;

        private static void SetPresence(string details, string state, string smallImageKey, string smallImageText)
        {
            static string? Proxify(string? key)
            {
                if (key != null)
                {
                    // Rewrites any Discord cdn or media host, on .com or .net, into the proxy
                    // path; a plain key such as "logo" has no match and passes unchanged.
                    return Regex.Replace(key, @"//((cdn)|(media))\.discordapp\.((com)|(net))/", "//customrp.xyz/proxy/");
                }

                return key;
            }

            var Buttons = new List<DiscordRPC.Button>();
            RichPresence presence = new RichPresence()
            {
                Type = ActivityType.Playing,
                Details = details,
                State = state,
                Party = new Party()
                {
                    ID = "",
                    Size = 0,
                    Max = 0
                }
            };

            presence.Assets = new Assets()
            {
                SmallImageKey = smallImageKey,
                SmallImageText = smallImageText,
                LargeImageKey = "logo",
                LargeImageText = "#1 Conquer Private Server"
            };

            presence.Assets.SmallImageKey = Proxify(presence.Assets.SmallImageKey);
            presence.Assets.LargeImageKey = Proxify(presence.Assets.LargeImageKey);
            Buttons.Add(new DiscordRPC.Button { Label = "Website", Url = "https://game-server.example/" });
            Buttons.Add(new DiscordRPC.Button { Label = "Join Discord", Url = "https://discord-invite.example/" });
            presence.Buttons = Buttons.ToArray();
            // The start time is reset on every update, so the elapsed time shown restarts with
            // each command.
            presence.Timestamps = new Timestamps(DateTime.UtcNow);
            Client.SetPresence(presence);
        }

        [STAThread]
        static void Main()
        {
            // The mutex stays owned while Main runs, so a later start sees isNewInstance false and
            // returns at once.
            using var mutex = new Mutex(true, "ZALSABEX_DiscordRPC", out bool isNewInstance);
            if (!isNewInstance)
                return;

            Client = new DiscordRpcClient("YOUR_DISCORD_APPLICATION_ID");
            Client.Initialize();
            SetPresence("#1 Conquer Private Server", "Playing..", "100", "");
            _ = Task.Run(StartPipeServer);

            while (true)
            {
                // Environment.Exit also ends the pipe task, whose loop never returns by itself.
                if (Process.GetProcessesByName("Conquer").Length == 0)
                    Environment.Exit(0);

                Thread.Sleep(3000);
            }
        }

        private static void StartPipeServer()
        {
            while (true)
            {
                using NamedPipeServerStream server = new("DISCORD_RPC_Pipe", PipeDirection.In);
                // Blocks until one client connects; each pass disposes the server and makes a new
                // one for the next client.
                server.WaitForConnection();

                using StreamReader reader = new(server, Encoding.UTF8);
                // Only the first line is read; anything after it is dropped with the stream.
                string? line = reader.ReadLine();
                // Text longer than the library accepts is reported and the loop goes on; any other
                // exception ends the listener task.
                try
                {
                    if (!string.IsNullOrEmpty(line))
                        HandleCommand(line);
                }
                catch (DiscordRPC.Exceptions.StringOutOfRangeException e)
                {
                    Console.Error.WriteLine(e.Message);
                }

                Thread.Sleep(10);
            }
        }

        private static void HandleCommand(string input)
        {
            // Fields are split on "//", so "Hunting//Map 2//100//" gives four parts with the last
            // one empty. A "//" after ":", as in a link's scheme, stays inside its field; any
            // other count of parts and the line is ignored.
            string[] param = Regex.Split(input, "(?<!:)//");
            if (param.Length == 4)
                SetPresence(param[0], param[1], param[2], param[3]);
        }
    }
}
