/*
 * Stand-in for the remote AI service that AiClient (Welvetro/src/Ai.cs) talks to. It listens on
 * http://127.0.0.1:<port>/ and answers POST /api/fault, /api/vin-photo and /api/ask in the JSON
 * AiClient reads, each answer worked out from the request. The settings file (ai-service.ini) is
 * read on every request: licence=CODE lines are the X-License values it accepts (any other gets
 * 401), limit=N caps the answers per licence per minute (more get 429) and active=0 stands for a
 * service with no key or no credit (503). Errors carry {"error": text}, as Post reads them.
 * Start: mono AiService.exe <port> <settings file>
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace AiService
{
    internal static class Program
    {
        // The SAE J1587/J1939 failure mode identifiers 0-15.
        private static readonly string[] Fmi = {
            "data valid but above normal range", "data valid but below normal range",
            "data erratic, intermittent or incorrect", "voltage above normal or shorted high",
            "voltage below normal or shorted low", "current below normal or open circuit",
            "current above normal or grounded circuit", "mechanical system not responding",
            "abnormal frequency, pulse width or period", "abnormal update rate",
            "abnormal rate of change", "failure mode not identifiable",
            "bad intelligent device or component", "out of calibration",
            "special instructions", "data valid but above normal range (least severe)" };

        // Answers per licence and minute, keyed "licence@minute".
        private static readonly Dictionary<string, int> Hits = new Dictionary<string, int>();

        private static void Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: mono AiService.exe <port> <settings file>"); return; }
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("AI service stand-in on http://127.0.0.1:" + args[0] + "/, settings " + args[1]);
            var js = new JavaScriptSerializer { MaxJsonLength = 33554432 };
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                int status = 200; object answer;
                try { answer = Answer(c.Request, args[1], js, ref status); }
                catch (Exception ex) { status = 500; answer = new { error = ex.Message }; }
                byte[] data = Encoding.UTF8.GetBytes(js.Serialize(answer));
                c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8";
                c.Response.ContentLength64 = data.Length;
                c.Response.OutputStream.Write(data, 0, data.Length);
                c.Response.Close();
            }
        }

        private static object Answer(HttpListenerRequest req, string settings, JavaScriptSerializer js, ref int status)
        {
            var licences = new List<string>(); int limit = 0; bool active = true;
            foreach (string l in File.ReadAllLines(settings))
            {
                int e = l.IndexOf('='); if (e < 0) continue;
                string k = l.Substring(0, e).Trim().ToLowerInvariant(), v = l.Substring(e + 1).Trim();
                if (k == "licence" && v.Length > 0) licences.Add(v);
                else if (k == "limit") limit = int.Parse(v);
                else if (k == "active") active = v != "0";
            }
            string lic = req.Headers["X-License"] ?? "";
            if (!licences.Contains(lic)) { status = 401; return new { error = "licence '" + lic + "' is not known here" }; }
            if (!active) { status = 503; return new { error = "no key or no credit (active=0)" }; }
            string slot = lic + "@" + DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
            int n; Hits.TryGetValue(slot, out n); Hits[slot] = ++n;
            if (limit > 0 && n > limit) { status = 429; return new { error = "more than " + limit + " questions this minute" }; }

            Dictionary<string, object> body;
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8)) body = js.Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            switch (req.Url.AbsolutePath)
            {
                case "/api/fault": return Fault(Text(body, "query"), Text(body, "truck"), Text(body, "ecu"));
                case "/api/vin-photo": return Photo(Convert.FromBase64String(Text(body, "image")), Text(body, "type"));
                case "/api/ask": return Ask(Text(body, "question"), Text(body, "vin"));
            }
            status = 404; return new { error = "no route " + req.Url.AbsolutePath };
        }

        private static string Text(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        // A J1587/J1939 code: an optional MID, then a PID, PPID, SID, PSID or SPN, then an FMI.
        private static object Fault(string query, string truck, string ecu)
        {
            string q = query.ToUpperInvariant();
            Match mid = Regex.Match(q, @"\bMID\s*(\d+)"), part = Regex.Match(q, @"\b(PID|PPID|SID|PSID|SPN)\s*(\d+)"),
                  fmi = Regex.Match(q, @"\bFMI\s*(\d+)");
            int f = fmi.Success ? int.Parse(fmi.Groups[1].Value) : -1;
            if (!part.Success || f < 0 || f >= Fmi.Length)
                return new { understood = false, note = "\"" + query + "\" names no PID, PPID, SID, PSID or SPN with an FMI from 0 to 15." };
            string item = part.Groups[1].Value + " " + part.Groups[2].Value;
            string unit = mid.Success ? "MID " + mid.Groups[1].Value : ecu.Length > 0 ? ecu : "the ECU";
            string code = (mid.Success ? unit + " " : "") + item + " FMI " + f;
            bool high = f <= 1 || f == 7, wiring = f >= 3 && f <= 6;
            return new
            {
                understood = true,
                code = code,
                title = item + ": " + Fmi[f],
                severity = high ? "High" : wiring ? "Medium" : "Low",
                drive = high ? "Stop when safe and have it checked before driving on." : "Can be driven with care to a workshop.",
                what = unit + " reports " + item + " with failure mode " + f + ": " + Fmi[f] + ".",
                where = "The sender or circuit of " + item + " on " + unit + (truck.Length > 0 ? ", " + truck : "") + (ecu.Length > 0 && ecu != unit ? " (" + ecu + ")" : ""),
                sure = mid.Success ? "High: the code names the unit, the item and the failure mode." : "Medium: the code does not name the reporting unit (MID).",
                note = "Worked out from " + code + " alone.",
                symptoms = new[] { "Fault lamp lit with " + code, item + " reads " + Fmi[f] },
                causes = new[] { wiring ? "Wiring or connector of the " + item + " circuit" : "The " + item + " sender or the part it watches", "A fault in " + unit + " itself" },
                checks = new[] { "Read the live value of " + item + " from " + unit, wiring ? "Measure voltage and resistance of the " + item + " circuit" : "Compare " + item + " with a known good reading" },
                fix = new[] { "Repair or replace the part found faulty for " + item, "Clear " + code + " and test-drive to see that it stays away" },
            };
        }

        // The first run of 17 VIN characters (no I, O or Q) in the photo's bytes, such as the text
        // of a PNG tEXt chunk.
        private static object Photo(byte[] img, string type)
        {
            Match m = Regex.Match(Encoding.GetEncoding("iso-8859-1").GetString(img), @"(?<![A-Z0-9])[A-HJ-NPR-Z0-9]{17}");
            return m.Success ? new { vin = m.Value, note = "read from the text in the " + type + " photo (" + img.Length + " bytes)" }
                : new { vin = "", note = "No 17-character chassis number in the " + type + " photo (" + img.Length + " bytes)." };
        }

        private static object Ask(string question, string vin)
        {
            return new { answer = (vin.Length == 17 ? "Truck " + vin + " (maker code " + vin.Substring(0, 3) + ", serial " + vin.Substring(11) + ")"
                : vin.Length > 0 ? "Chassis " + vin : "No chassis number was sent") + ". You asked: \"" + question + "\"" };
        }
    }
}
