// Stand-in for the Conquer game client, which can't run here: its process is named Conquer,
// as the helper expects. Given a path, it first starts that program, as the game starts its
// helper. It hands each line of its input to the helper on DISCORD_RPC_Pipe, one connection
// a line, and exits when its input ends, which is the game closing.
using System.Diagnostics;
using System.IO.Pipes;

if (args.Length > 0)
    Process.Start(args[0]);
while (Console.ReadLine() is string line)
{
    using (var pipe = new NamedPipeClientStream(".", "DISCORD_RPC_Pipe", PipeDirection.Out))
    {
        pipe.Connect();
        using var writer = new StreamWriter(pipe);
        writer.WriteLine(line);
    }
    // A line sent while the helper opens its pipe again would be lost.
    Thread.Sleep(200);
}
