/*
 * Reads fixed-size integers, length-prefixed UTF-8 strings and counted string lists from a stream,
 * moving its position forward as it goes. Strings and lists both start with a 32-bit count read
 * through ReadI32. A list is therefore a count followed by that many length-prefixed strings.
 * Callers must read fields in exactly the order they were written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ApplicationProgramPackage
{
    public static class Binary
    {
        public static short ReadI16(Stream stream)
        {
            byte[] buf = new byte[2];
            stream.Read(buf, 0, 2);
            // BitConverter interprets the bytes in the machine's own byte order.
            return BitConverter.ToInt16(buf, 0);
        }

        public static ushort ReadU16(Stream stream)
        {
            byte[] buf = new byte[2];
            stream.Read(buf, 0, 2);
            return BitConverter.ToUInt16(buf, 0);
        }

        public static int ReadI32(Stream stream)
        {
            byte[] buf = new byte[4];
            stream.Read(buf, 0, 4);
            return BitConverter.ToInt32(buf, 0);
        }

        public static uint ReadU32(Stream stream)
        {
            byte[] buf = new byte[4];
            stream.Read(buf, 0, 4);
            return BitConverter.ToUInt32(buf, 0);
        }

        public static long ReadI64(Stream stream)
        {
            byte[] buf = new byte[8];
            stream.Read(buf, 0, 8);
            return BitConverter.ToInt64(buf, 0);
        }

        public static ulong ReadU64(Stream stream)
        {
            byte[] buf = new byte[8];
            stream.Read(buf, 0, 8);
            return BitConverter.ToUInt64(buf, 0);
        }

        public static string ReadString(Stream stream)
        {
            // The prefix counts bytes, not characters: a prefix of 3 followed by the bytes of
            // "App" yields "App".
            int length = ReadI32(stream);
            byte[] buf = new byte[length];
            stream.Read(buf, 0, length);

            return Encoding.UTF8.GetString(buf);
        }

        private static int ReadListLength(Stream stream)
        {
            return ReadI32(stream);
        }

        public static List<string> ReadStringList(Stream stream)
        {
            int length = ReadListLength(stream);
            List<string> ret = new List<string>();

            // A count of zero or less gives an empty list, because the loop body never runs.
            for (int i = 0; i < length; i++)
            {
                ret.Add(ReadString(stream));
            }

            return ret;
        }
    }
}
