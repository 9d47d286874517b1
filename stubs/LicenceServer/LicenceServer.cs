/*
 * Stand-in for the licence service that License.Activate posts to (POST <Url>/rest/v1/rpc/activate
 * with {"p_id","p_secret","p_device"}). It holds no subscriptions, so it always refuses: a readable
 * request gets 200 {"ok":false,"reason":"not_found"} - no such ID here - and an unreadable one 400
 * {"ok":false,"reason":"bad_request"}; any other path is 404. Listens on 127.0.0.1 only.
 * Usage: LicenceServer.exe PORT
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

static class LicenceServer
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("licence stand-in on http://127.0.0.1:" + args[0]);
        JavaScriptSerializer js = new JavaScriptSerializer();
        while (true)
        {
            HttpListenerContext c = listener.GetContext();
            int status = 404;
            string reason = null;
            if (c.Request.HttpMethod == "POST" && c.Request.Url.AbsolutePath == "/rest/v1/rpc/activate")
            {
                try
                {
                    Dictionary<string, object> body;
                    using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        body = js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                    object id;
                    body.TryGetValue("p_id", out id);
                    status = 200;
                    reason = "not_found";
                    Console.WriteLine("activate " + id + " refused: " + reason);
                }
                catch (Exception)
                {
                    status = 400;
                    reason = "bad_request";
                }
            }
            byte[] reply = Encoding.UTF8.GetBytes(reason == null ? "" : js.Serialize(new { ok = false, reason = reason }));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.OutputStream.Write(reply, 0, reply.Length);
            c.Response.Close();
        }
    }
}
