/*
 * Wraps a UnityEngine Color so it can go through .NET custom serialization. GetObjectData writes
 * the four channels as floats under fixed keys, and the deserialization constructor reads the same
 * keys back. Renaming a key on one side only breaks reading of data saved with the other.
 */
using System;

using UnityEngine;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace SimpleExpressionEngine
{
    [SerializableAttribute()]
    public struct SerializableColor : ISerializable
    {
        /// <summary>
        /// The wrapped colour. The r, g, b and a properties below only read from it.
        /// </summary>
        public Color Color;

        public float r
        {
            get { return Color.r; }
        }
        public float g
        {
            get { return Color.g; }
        }
        public float b
        {
            get { return Color.b; }
        }
        public float a
        {
            get { return Color.a; }
        }

        /// <summary>
        /// Deserialize the class with the serialization info
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public SerializableColor(SerializationInfo info,
            StreamingContext context)
        {
            // Each channel is read by the same key GetObjectData writes, and a missing key makes
            // GetSingle throw.
            Color.r = info.GetSingle("r");
            Color.g = info.GetSingle("g");
            Color.b = info.GetSingle("b");
            Color.a = info.GetSingle("a");
        }

        public SerializableColor(Color c)
        {
            this.Color = c;
        }

        /// <summary>
        /// Serialize the class
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public void GetObjectData(SerializationInfo info,
            StreamingContext context)
        {
            // Only the four channel floats are stored, not the Color object itself.
            info.AddValue("r", Color.r);
            info.AddValue("g", Color.g);
            info.AddValue("b", Color.b);
            info.AddValue("a", Color.a);
        }
    }
}
