// Stand-in for the central server that receives the agent's uploads (POST {AppServerDomain}/upload):
// prints the size and device count of each upload and answers OK.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace AppServer
{
    public class Program
    {
        static void Main(string[] args)
        {
            string prefix = "http://localhost:8090/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Upload receiver on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string devices;
                try
                {
                    devices = JsonDocument.Parse(body).RootElement.GetProperty("devices").GetArrayLength().ToString();
                }
                catch (Exception e)
                {
                    devices = "no device list (" + e.Message + ")";
                }
                Console.WriteLine(DateTime.Now + " " + context.Request.Url.AbsolutePath + ": " + body.Length + " bytes, devices: " + devices);
                byte[] reply = Encoding.UTF8.GetBytes("{\"SymbCode\":\"OK\"}");
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }
    }
}
