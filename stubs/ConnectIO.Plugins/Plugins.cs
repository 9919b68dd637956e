// Stands in for the host program's plug-in API: only the members that the node calls, and what the host's
// part needs to find sockets by name, set inputs and read outputs.
using System;
using System.Collections.Generic;

namespace ConnectIO.Plugins
{
    public class Socket
    {
        public string Name { get; set; }
    }

    public class SocketBitInput : Socket
    {
        public bool Value { get; set; }
    }

    public class SocketBitOutput : Socket
    {
        public bool Value { get; set; }
    }

    public class SocketByteInput : Socket
    {
    }

    public abstract class CustomNode
    {
        // The sockets in the order the node created them, for the host to find by name.
        public List<Socket> Sockets { get; } = new List<Socket>();

        public abstract void Initialize();
        public abstract void Update(long cycleTime);
        public abstract void Reset();
        public abstract void Destroy();

        protected SocketBitInput CreateSocketBitInput(string name)
        {
            return Add(new SocketBitInput { Name = name });
        }

        protected SocketBitOutput CreateSocketBitOutput(string name)
        {
            return Add(new SocketBitOutput { Name = name });
        }

        protected SocketByteInput CreateSocketByteInput(string name)
        {
            return Add(new SocketByteInput { Name = name });
        }

        private T Add<T>(T socket) where T : Socket
        {
            Sockets.Add(socket);
            return socket;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NameAttribute : Attribute
    {
        public NameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute : Attribute
    {
        public CategoryAttribute(string category)
        {
            Category = category;
        }

        public string Category { get; }
    }
}
