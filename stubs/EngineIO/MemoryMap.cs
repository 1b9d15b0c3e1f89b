using System.Collections.Generic;

// Stand-in for Factory I/O's own SDK, the direct connection to the Factory I/O host program,
// which can't be had here. It keeps the plant's memory in this process: the plant's side (a test
// or a harness playing the scene) sets the inputs, the simulated PLC sets the outputs, and each
// side sees what the other wrote once Update has exchanged them, as with the real host.
namespace EngineIO
{
    public enum MemoryType
    {
        Input,
        Output
    }

    public sealed class MemoryMap
    {
        public static MemoryMap Instance { get; } = new MemoryMap();

        private readonly Dictionary<string, object> written = new Dictionary<string, object>();
        private readonly Dictionary<string, object> shown = new Dictionary<string, object>();

        private MemoryMap()
        {
        }

        /// <summary>
        /// The value at an address as of the last Update: false for a bit, 0 for a register, until
        /// one is written.
        /// </summary>
        public object Get(MemoryType memory, bool bit, int address)
        {
            lock (shown)
            {
                object value;
                if (shown.TryGetValue(Key(memory, bit, address), out value)) return value;
            }
            return bit ? (object)false : (short)0;
        }

        /// <summary>
        /// The value is seen by the other side from the next Update on.
        /// </summary>
        public void Set(MemoryType memory, bool bit, int address, object value)
        {
            lock (written) written[Key(memory, bit, address)] = value;
        }

        public void Update()
        {
            lock (written)
            {
                lock (shown)
                {
                    foreach (KeyValuePair<string, object> value in written) shown[value.Key] = value.Value;
                }
                written.Clear();
            }
        }

        private static string Key(MemoryType memory, bool bit, int address)
        {
            return memory + (bit ? ".bit." : ".register.") + address;
        }
    }
}
