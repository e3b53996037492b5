using System;
using System.Diagnostics;

namespace LorneRen.OemFrameworkNET
{
    /// <summary>
    /// A named preference inside an <see cref="OemPreferencesGroup"/>.
    /// </summary>
    [DebuggerDisplay("{Name}")]
    public abstract class OemPreference
    {
        protected OemPreference(String name)
        {
            Name = name;
        }

        public String Name { get; private set; }
    }

    /// <summary>
    /// A preference holding a typed value: a string or a byte array.
    /// </summary>
    public class OemPreference<T> : OemPreference
    {
        public OemPreference(String name, T value)
            : base(name)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
