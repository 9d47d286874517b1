/*
 * Gathers the name and value rows that a bench identification reports and turns them into the rows
 * of the identification card. Add sorts each row by its field name: single-valued fields keep
 * their first value, and upgrade numbers are collected once each. Fields on the Dropped list are
 * left out, and any other row is kept once per field and value pair, in arrival order. Rows then
 * gives the fixed rows in card order, skipping empty ones, followed by the other rows.
 */
using System;
using System.Collections.Generic;

namespace Welvetro
{
    /// <summary>Collects the identification rows a bench read reports and gives them
    /// back in card order: mode, flash size, hardware, software and upgrade numbers,
    /// build, date, chassis, VIN and serial, then every other row once.</summary>
    public sealed class BenchIdSummary
    {
        private string ecu;
        private string micro, flash;
        private string hardware, software, build, date, platform, chassis, vin, serial;
        /// <summary>
        /// Replaces the values the constructor set and keeps the rows already added.
        /// </summary>
        public void SetFamily(string ecuName, string microcontroller, string flashSize)
        {
            ecu = ecuName;
            micro = microcontroller;
            flash = flashSize;
        }
        private readonly List<string> boot = new List<string>();
        private readonly List<string> upgrade = new List<string>();
        private readonly List<KeyValuePair<string, string>> other = new List<KeyValuePair<string, string>>();
        public BenchIdSummary(string ecuName, string microcontroller, string flashSize)
        {
            ecu = ecuName; micro = microcontroller; flash = flashSize;
        }

        /// <summary>One row the loader reported.</summary>
        public void Add(string field, string value)
        {
            // Rows with an empty field or value are ignored; values are trimmed but field names
            // are not, and the switch below matches them exactly.
            if (string.IsNullOrEmpty(field) || string.IsNullOrEmpty(value)) return;
            value = value.Trim();
            switch (field)
            {
                case "Part no. (boot area 1)":
                case "Part no. (boot area 2)":
                case "TRW part no. (boot area)": AddOnce(boot, value); break;
                // For the single-valued fields the first value wins and later ones are dropped.
                case "Software part no. (0x040000)": if (software == null) software = value; break;
                case "DST2":
                case "Part no. (0x060000)": AddOnce(upgrade, value); break;
                case "Software/build (b=)": if (build == null) build = value; break;
                case "Date (d=)": if (date == null) date = value; break;
                case "Platform (p=)": if (platform == null) platform = value; break;
                case "Hardware number": if (hardware == null) hardware = value; break;
                case "Chassis number": if (chassis == null) chassis = value; break;
                case "VIN": if (vin == null) vin = value; break;
                case "Serial/unit (u=)": case "Unit serial": if (serial == null) serial = value; break;
                default:
                    if (field.StartsWith("Software (", StringComparison.Ordinal)) // the first software row is the software, any other one an upgrade
                    {
                        // Example: rows "Software (a)" = X then "Software (b)" = Y give software X
                        // and upgrade Y, and a repeated X is not added as an upgrade.
                        if (software == null) software = value;
                        else if (value != software) AddOnce(upgrade, value);
                    }
                    else if (!Dropped.Contains(field))
                    {
                        // One row per field and value, order kept.
                        bool duplicate = false;
                        // The same field with another value is kept as a row of its own, and only
                        // an identical pair is dropped; Dropped is matched without regard to case,
                        // unlike the switch.
                        for (int i = 0; i < other.Count; i++) if (other[i].Key == field && other[i].Value == value) { duplicate = true; break; }
                        if (!duplicate) other.Add(new KeyValuePair<string, string>(field, value));
                    }
                    break;
            }
        }
        /// <summary>
        /// Keeps the order of first arrival and drops exact duplicates.
        /// </summary>
        private static void AddOnce(List<string> list, string value) { if (!list.Contains(value)) list.Add(value); }

        /// <summary>Fields that are left out of the rows.</summary>
        private static readonly HashSet<string> Dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Version (v=)", "Calibration/part (a=)", "Time (t=)", "File (f=)", "Offset (o=)", "Mode (m=)",
          "Processor", "Flash size", "Flash Size", "ECU type" };

        /// <summary>The card rows in printing order.</summary>
        public List<KeyValuePair<string, string>> Rows()
        {
            var r = new List<KeyValuePair<string, string>>();
            // K skips null and empty values, so a card shows only the rows that were reported.
            Action<string, string> K = (k, v) => { if (!string.IsNullOrEmpty(v)) r.Add(new KeyValuePair<string, string>(k, v)); };
            // Mode is always the first row.
            K("Mode", "BENCH MODE");
            K("Flash size", flash ?? "");
            K("Hardware Nr.", hardware);
            K("Software Nr.", software);
            // All upgrade numbers go on one row, three blanks apart; with none the string is empty
            // and the row is left out.
            K("Software Upgrade Nr.", string.Join("   ", upgrade.ToArray()));
            K("Software build", build);
            K("Software date", date);
            K("Chassis Number", chassis);
            K("VIN", vin);
            K("Serial", serial);
            // The other rows follow unchanged, in the order Add kept them.
            foreach (var kv in other) r.Add(kv);
            return r;
        }
    }
}
