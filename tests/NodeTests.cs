/*
 * Tests drive a Picaxe28X2 node as the host does, calling Update every 10 ms, and act as the
 * simulator's end of the named pipe themselves. They check linking, dropping and relinking, and
 * the pinsC and pinsB lines sent over the pipe. Each test calls Initialize first and ends with
 * DestroyAndJoin. Link must come after Initialize, since it waits for the node to connect and set
 * Connecté.
 */
using System.IO.Pipes;
using System.Reflection;
using AXE000_PE6PLUGINV5;
using ConnectIO.Plugins;
using Xunit;

// The pipe's name is fixed, so the tests of this class run one at a time; each ends with Destroy().
public class NodeTests
{
    private readonly Picaxe28X2 node = new Picaxe28X2();

    private T Socket<T>(string name) where T : Socket
    {
        // Single throws when no socket, or more than one, of type T has the name, so a missing or
        // duplicated socket fails the test at once.
        return node.Sockets.OfType<T>().Single(s => s.Name == name);
    }

    // Drives the node as the host does, every 10 ms, until done() holds or the cycles run out.
    private bool UpdateUntil(Func<bool> done, int cycles = 500)
    {
        // done() is checked before each cycle, so 500 cycles gives up after roughly 5 s; the last
        // call reports whether it held.
        for (var i = 0; i < cycles && !done(); i++)
        {
            node.Update(10);
            Thread.Sleep(10);
        }
        return done();
    }

    // Serves the simulator's end of the pipe and waits until the node is linked.
    private NamedPipeServerStream Link()
    {
        var server = new NamedPipeServerStream("picaxe-connectio", PipeDirection.InOut);
        // The wait runs asynchronously so this thread can keep calling Update while the node
        // connects.
        var waiting = server.WaitForConnectionAsync();
        Assert.True(UpdateUntil(() => waiting.IsCompleted && Socket<SocketBitOutput>("Connecté").Value));
        return server;
    }

    private void DestroyAndJoin()
    {
        node.Destroy();
        // Each private Thread field is joined for up to 5 s, so a thread still running fails the
        // test with its field's name.
        foreach (var field in typeof(Picaxe28X2).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            if (field.FieldType == typeof(Thread))
                Assert.True(((Thread)field.GetValue(node)).Join(5000), field.Name + " still runs");
    }

    [Fact]
    public void HostFindsNodeAndSockets()
    {
        Assert.Equal("AutoProg PIC28X2", typeof(Picaxe28X2).GetCustomAttribute<NameAttribute>().Name);
        Assert.Equal("PICAXE Editor 6", typeof(Picaxe28X2).GetCustomAttribute<CategoryAttribute>().Category);
        node.Initialize();
        // Expected order: Connecté, A.0 to A.3, C.0 to C.7, then B.0 to B.7, which makes 21
        // sockets.
        var names = new[] { "Connecté" }.Concat(Enumerable.Range(0, 4).Select(i => "A." + i))
            .Concat(Enumerable.Range(0, 8).Select(i => "C." + i)).Concat(Enumerable.Range(0, 8).Select(i => "B." + i));
        Assert.Equal(names, node.Sockets.Select(s => s.Name));
        Assert.IsType<SocketByteInput>(Socket<Socket>("A.3"));
        Assert.IsType<SocketBitInput>(Socket<Socket>("C.7"));
        Assert.IsType<SocketBitOutput>(Socket<Socket>("B.7"));
        DestroyAndJoin();
    }

    [Fact]
    public void LinksOnceTheSimulatorServesDropsWhenItClosesAndLinksAgain()
    {
        node.Initialize();
        // About 1.5 s with no server must not set Connecté.
        Assert.False(UpdateUntil(() => Socket<SocketBitOutput>("Connecté").Value, 150));
        Link().Dispose();
        Assert.True(UpdateUntil(() => !Socket<SocketBitOutput>("Connecté").Value));
        Link().Dispose();
        DestroyAndJoin();
    }

    [Fact]
    public void SendsPortCAsOneNumber()
    {
        node.Initialize();
        using var server = Link();
        // C.0 and C.2 give 1 + 4 = 5, so pinsC:5 is awaited; the reader returns null if the pipe
        // closes first.
        Socket<SocketBitInput>("C.0").Value = true;
        Socket<SocketBitInput>("C.2").Value = true;
        var reader = new StreamReader(server);
        var seen = Task.Run(() =>
        {
            string line;
            do
                line = reader.ReadLine();
            while (line != null && line != "pinsC:5");
            return line;
        });
        Assert.True(UpdateUntil(() => seen.IsCompleted));
        Assert.Equal("pinsC:5", seen.Result);
        DestroyAndJoin();
    }

    [Fact]
    public void SetsPortBFromPinsBLinesOnly()
    {
        node.Initialize();
        using var server = Link();
        var writer = new StreamWriter(server) { AutoFlush = true };
        writer.WriteLine("pinsB:6");
        // 6 is binary 110, so only B.1 and B.2 are set.
        var expected = new[] { false, true, true, false, false, false, false, false };
        Func<bool> portBIs6 = () => Enumerable.Range(0, 8).All(i => Socket<SocketBitOutput>("B." + i).Value == expected[i]);
        Assert.True(UpdateUntil(portBIs6));
        writer.WriteLine("number_of_updates:1");
        // A line that is not pinsB must leave port B unchanged for 50 cycles.
        Assert.False(UpdateUntil(() => !portBIs6(), 50));
        DestroyAndJoin();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DestroyEndsThreadsAndFreesThePipe(bool linked)
    {
        node.Initialize();
        using var server = linked ? Link() : null;
        DestroyAndJoin();
        // ReadToEnd returns only once the node's end of the pipe closes, so finishing within 5 s
        // shows Destroy released it.
        if (linked)
            Assert.True(Task.Run(() => new StreamReader(server).ReadToEnd()).Wait(5000));
    }
}
