/*
 * Splits identification records read by DID into EcuInformationField entries, each holding a role
 * name, part number, revision and, for F171, a serial. Records must match their layout exactly and
 * contain only printable ASCII in their text bytes, otherwise no fields are returned.
 * CatalogDescription is a plain holder of text fields with no behaviour.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Welvetro
{
    public sealed class EcuInformationField
    {
        /// <summary>
        /// Value holds the part number and Revision the revision. Serial is filled only for F171
        /// records and stays empty otherwise.
        /// </summary>
        public string Name, Value, Revision, Serial;
        public byte ModuleType;
        public bool IsPartNumber;
        public EcuInformationField(string name, string value)
        {
            Name = name;
            Value = value;
            Revision = "";
            Serial = "";
        }
    }

    public static class EcuPartParser
    {
        // Splits identification records (DID F171, F101, F102) into fields;
        // malformed data gives no fields.
        public static IList<EcuInformationField> Parse(ushort did, byte[] data)
        {
            List<EcuInformationField> fields = new List<EcuInformationField>();
            int offset, count, stride;
            if (did == 0xF171)
            {
                // An F171 record must start with this five-byte tag, with the entry count in byte
                // 5 and 20-byte entries after it.
                if (data.Length < 6 || Encoding.ASCII.GetString(data, 0, 5) != "TEA2+") return fields;
                offset = 6; count = data[5]; stride = 20;
            }
            else if (did == 0xF101 || did == 0xF102)
            {
                if (data.Length < 1) return fields;
                // F101 and F102 records carry the count in byte 0, followed by 12-byte entries.
                offset = 1; count = data[0]; stride = 12;
            }
            else return fields;
            // The length must match exactly: for F101 with count 2 that is 1 + 2 * 12 = 25 bytes.
            // Trailing or missing bytes give no fields.
            if (data.Length != offset + count * stride) return fields;
            for (int i = 0; i < count; i++)
            {
                int start = offset + i * stride;
                // Bytes 1 to 11 of every entry must be in the range 32 to 126, or the whole result
                // is empty. The type byte and the serial bytes are not checked.
                for (int j = 1; j < 12; j++)
                    if (data[start + j] < 32 || data[start + j] > 126) return new List<EcuInformationField>();
                byte type = data[start];
                string role = Role(type);
                // Dataset and Data patch are always numbered; other roles are numbered only when
                // there are several entries. A single type 1 entry is "Main hardware", while two
                // entries become "... 1" and "... 2".
                if (type == 7 || type == 8 || count > 1) role += " " + (i + 1);
                // Entry layout: byte 0 is the type, bytes 1 to 8 the part number, bytes 9 to 11
                // the revision, and for 20-byte entries bytes 12 to 19 the serial, trimmed of
                // nulls and spaces.
                EcuInformationField field = new EcuInformationField(role, Encoding.ASCII.GetString(data, start + 1, 8).Trim());
                field.ModuleType = type; field.IsPartNumber = true;
                field.Revision = Encoding.ASCII.GetString(data, start + 9, 3).Trim();
                if (stride == 20) field.Serial = Encoding.ASCII.GetString(data, start + 12, 8).Trim('\0', ' ');
                fields.Add(field);
            }
            // Success returns a read-only wrapper; every failure path returns a plain empty list.
            return fields.AsReadOnly();
        }
        public static string Role(byte type)
        {
            switch (type)
            {
                case 1: return "Main hardware";
                case 2: return "Sub hardware";
                case 3: return "PBL";
                case 4: return "SBL";
                case 5: return "MSW";
                case 6: return "CSW";
                case 7: return "Dataset";
                case 8: return "Data patch";
                default: return "Module 0x" + type.ToString("X2");
            }
        }
    }

    public sealed class CatalogDescription
    {
        public string Text, Source, Scope, AlternateText, AlternateSource;
    }
}
