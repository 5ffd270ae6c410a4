// Stand-in for Unity.Collections' fixed strings: value types holding a string, compared by their text.
using System;

namespace Unity.Collections
{
    [Serializable]
    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        string value;

        /// <summary>
        /// Any length of text is kept whole here, as in the other three types, whereas Unity's
        /// fixed strings hold only a set number of UTF-8 bytes, 29 for this one.
        /// </summary>
        public FixedString32Bytes(string source) { value = source; }

        public string Value => value ?? "";
        public static implicit operator FixedString32Bytes(string s) => new FixedString32Bytes(s);
        public static bool operator ==(FixedString32Bytes a, FixedString32Bytes b) => a.Value == b.Value;
        public static bool operator !=(FixedString32Bytes a, FixedString32Bytes b) => a.Value != b.Value;
        public bool Equals(FixedString32Bytes other) => Value == other.Value;
        public bool Equals(string other) => Value == other;
        public override bool Equals(object o) => o is FixedString32Bytes f && Equals(f) || o is string s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        string value;

        public FixedString64Bytes(string source) { value = source; }

        public string Value => value ?? "";
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes(s);
        public static bool operator ==(FixedString64Bytes a, FixedString64Bytes b) => a.Value == b.Value;
        public static bool operator !=(FixedString64Bytes a, FixedString64Bytes b) => a.Value != b.Value;
        public bool Equals(FixedString64Bytes other) => Value == other.Value;
        public bool Equals(string other) => Value == other;
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f) || o is string s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        string value;

        public FixedString128Bytes(string source) { value = source; }

        public string Value => value ?? "";
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes(s);
        public static bool operator ==(FixedString128Bytes a, FixedString128Bytes b) => a.Value == b.Value;
        public static bool operator !=(FixedString128Bytes a, FixedString128Bytes b) => a.Value != b.Value;
        public bool Equals(FixedString128Bytes other) => Value == other.Value;
        public override bool Equals(object o) => o is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    [Serializable]
    public struct FixedString4096Bytes : IEquatable<FixedString4096Bytes>
    {
        string value;

        public FixedString4096Bytes(string source) { value = source; }

        public string Value => value ?? "";
        public static implicit operator FixedString4096Bytes(string s) => new FixedString4096Bytes(s);
        public bool Equals(FixedString4096Bytes other) => Value == other.Value;
        public override bool Equals(object o) => o is FixedString4096Bytes f && Equals(f);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }
}
