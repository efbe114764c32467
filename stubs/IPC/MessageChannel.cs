// Small working replacement of the host<->module message channel that 004_Autodesk and
// 005_Autodesk are loaded through: a module registers a CommTermFactory under its name, the host
// looks it up, hands it its output channel and gets back the module's input channel. Messages
// travel by name; their arguments and replies are written in binary (BinaryWriter/BinaryReader).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Autodesk.Inventor.IPC
{
    /// <summary>
    /// One direction of the channel: delivers the message <paramref name="name"/> with its
    /// arguments and returns the bytes of the reply (empty when the receiver writes none).
    /// </summary>
    public interface IMessageChannel
    {
        byte[] Send(string name, byte[] arguments);
    }

    /// <summary>Marks a method of a CommTermEx that the other side may call by its name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandlerExAttribute : Attribute
    {
    }

    /// <summary>
    /// A module's end of the channel. Messages from the host arrive on InputMessageTransfer and
    /// call the [MessageHandlerEx] method of the same name: its parameters are read in order from
    /// the arguments, and a trailing BinaryWriter parameter receives the reply.
    /// </summary>
    public abstract class CommTermEx
    {
        private readonly IMessageChannel m_output;
        private readonly Dictionary<string, MethodInfo> m_handlers = new Dictionary<string, MethodInfo>();

        protected CommTermEx(IMessageChannel outputTransfer)
        {
            m_output = outputTransfer;
            InputMessageTransfer = new Input(this);
        }

        public IMessageChannel InputMessageTransfer { get; }

        /// <summary>Makes the [MessageHandlerEx] methods of this term callable.</summary>
        protected void Register()
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(typeof(MessageHandlerExAttribute), true))
                    m_handlers[method.Name] = method;
            }
        }

        /// <summary>Sends a message to the host and returns its reply.</summary>
        protected BinaryReader _SendMessage(string name, params object[] args)
        {
            var arguments = new MemoryStream();
            var writer = new BinaryWriter(arguments);
            foreach (var arg in args)
                WriteArgument(writer, arg);
            return new BinaryReader(new MemoryStream(m_output.Send(name, arguments.ToArray())));
        }

        private static void WriteArgument(BinaryWriter writer, object arg)
        {
            switch (arg)
            {
                case null: writer._WriteString(null); break;
                case string s: writer._WriteString(s); break;
                case bool b: writer.Write(b); break;
                case int i: writer.Write(i); break;
                case uint u: writer.Write(u); break;
                case ulong l: writer.Write(l); break;
                default: throw new ArgumentException("No binary form for " + arg.GetType());
            }
        }

        private static object ReadArgument(BinaryReader reader, Type type)
        {
            if (type == typeof(string)) return reader._ReadString();
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(uint)) return reader.ReadUInt32();
            if (type == typeof(ulong)) return reader.ReadUInt64();
            throw new ArgumentException("No binary form for " + type);
        }

        private byte[] Receive(string name, byte[] arguments)
        {
            if (!m_handlers.TryGetValue(name, out var handler))
                throw new InvalidOperationException($"{GetType().Name} has no handler for the message {name}");

            var reader = new BinaryReader(new MemoryStream(arguments));
            var reply = new MemoryStream();
            var parameters = handler.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                values[i] = parameters[i].ParameterType == typeof(BinaryWriter) && i == parameters.Length - 1
                    ? new BinaryWriter(reply)
                    : ReadArgument(reader, parameters[i].ParameterType);
            }
            try
            {
                handler.Invoke(this, values);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return reply.ToArray();
        }

        private class Input : IMessageChannel
        {
            private readonly CommTermEx m_term;
            public Input(CommTermEx term) { m_term = term; }
            public byte[] Send(string name, byte[] arguments) => m_term.Receive(name, arguments);
        }
    }

    /// <summary>
    /// Makes a module's term when the host opens a channel; registered under the module's name,
    /// by which the host finds it.
    /// </summary>
    public abstract class CommTermFactory
    {
        private static readonly Dictionary<string, CommTermFactory> s_factories = new Dictionary<string, CommTermFactory>();

        protected CommTermFactory(string name)
        {
            Name = name;
        }

        public string Name { get; }

        protected void Register()
        {
            s_factories[Name] = this;
        }

        /// <summary>Takes the host's output channel and returns the module's input channel.</summary>
        public abstract IMessageChannel Create(IMessageChannel outputTransfer);

        /// <summary>The factory registered under <paramref name="name"/>, or null.</summary>
        public static CommTermFactory Find(string name)
        {
            s_factories.TryGetValue(name, out var factory);
            return factory;
        }
    }

    /// <summary>Strings travel as their UTF-16 length (-1 for null) and code units.</summary>
    public static class BinaryHelpers
    {
        public static void _WriteString(this BinaryWriter writer, string value)
        {
            writer.Write(value == null ? -1 : value.Length);
            if (value != null)
                writer.Write(Encoding.Unicode.GetBytes(value));
        }

        public static void _Write(this BinaryWriter writer, string value) => writer._WriteString(value);

        public static void _Write(this BinaryWriter writer, int value) => writer.Write(value);

        public static string _ReadString(this BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return length < 0 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
        }
    }
}
