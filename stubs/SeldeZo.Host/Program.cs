// Stand-in for the phone: starts the real app, prints its screen as text and reads one command a
// line from standard input until it ends. See Session for the commands.
using SeldeZo.Host;

using var session = new Session();
Console.Write(session.Start());
while (Console.ReadLine() is { } line)
{
    Console.WriteLine("> " + line);
    Console.Write(session.Run(line));
}
