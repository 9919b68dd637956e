// Does the host's part for the node: creates it, prints its name, category and sockets, then updates it about
// every 10 ms. Each line NAME=1 or NAME=0 on standard input sets that bit input; each change of a bit output is
// printed the same way. At the end of the input it destroys the node and exits.
using System.Reflection;
using AXE000_PE6PLUGINV5;
using ConnectIO.Plugins;

var node = new Picaxe28X2();
Console.WriteLine(typeof(Picaxe28X2).GetCustomAttribute<NameAttribute>().Name + " ("
    + typeof(Picaxe28X2).GetCustomAttribute<CategoryAttribute>().Category + ")");
node.Initialize();
Console.WriteLine(string.Join(" ", node.Sockets.Select(s => s.Name)));

var inputs = node.Sockets.OfType<SocketBitInput>().ToDictionary(s => s.Name);
var outputs = node.Sockets.OfType<SocketBitOutput>().ToList();
var shown = outputs.Select(o => o.Value).ToArray();
var input = new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        var name = line.Split('=')[0];
        if (inputs.TryGetValue(name, out var socket))
            socket.Value = line == name + "=1";
    }
});
input.Start();

while (input.IsAlive)
{
    node.Update(10);
    for (var i = 0; i < outputs.Count; i++)
        if (outputs[i].Value != shown[i])
            Console.WriteLine(outputs[i].Name + "=" + ((shown[i] = outputs[i].Value) ? 1 : 0));
    Thread.Sleep(10);
}
node.Destroy();
