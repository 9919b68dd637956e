// Stands in for the PICAXE simulator's end of the pipe picaxe-connectio: waits for the node, prints each
// pinsC:N line that differs from the last one printed, sends each line of standard input to the node as it
// is, and exits when the node closes the pipe.
using System.IO.Pipes;

using var pipe = new NamedPipeServerStream("picaxe-connectio", PipeDirection.InOut);
pipe.WaitForConnection();
var writer = new StreamWriter(pipe) { AutoFlush = true };
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        writer.WriteLine(line);
}) { IsBackground = true }.Start();

var reader = new StreamReader(pipe);
var last = "";
try
{
    string received;
    while ((received = reader.ReadLine()) != null)
        if (received.StartsWith("pinsC:") && received != last)
            Console.WriteLine(last = received);
}
catch (IOException)
{
}
