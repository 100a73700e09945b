// Stand-in for the maker's AppServerBase library (not served): the HTTP JSON framework that the
// agent's *Module classes are written against. Routes POST /{module}/{method} by the attributes,
// binds body fields to parameters and answers with JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AppServerBase.HttpServer
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ServerModuleAttribute : Attribute
    {
        public string Name { get; }
        public ServerModuleAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerMethodAttribute : Attribute
    {
        public string Name { get; }
        public ServerMethodAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class JSONParamAttribute : Attribute
    {
        public string Name { get; }
        public JSONParamAttribute(string name) { Name = name; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class JSONArrayParamAttribute : JSONParamAttribute
    {
        public JSONArrayParamAttribute(string name) : base(name) { }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class NotRequiredAttribute : Attribute { }

    public abstract class HttpServerModule
    {
        internal Func<bool> LicenseCheck;

        protected internal HttpListenerContext Context { get; internal set; }

        protected internal virtual bool CheckLicense()
        {
            return LicenseCheck();
        }
    }

    public static class ClientMsg
    {
        public static JObject GetOKMessage()
        {
            return new JObject(new JProperty("SymbCode", "OK"));
        }

        public static JObject GetErrorMsgJson(string message, string symbCode)
        {
            return new JObject(new JProperty("SymbCode", symbCode), new JProperty("Message", message));
        }
    }

    public class ServerException : Exception
    {
        public JObject Json { get; }

        public ServerException(JObject json) : base((string)json["Message"])
        {
            Json = json;
        }
    }

    public class HTTPServer
    {
        private readonly Dictionary<string, Type> modules = new Dictionary<string, Type>();
        private Func<bool> checkLicense = () => false;
        private HttpListener listener;

        public HTTPServer(Assembly modulesAssembly)
        {
            foreach (Type type in modulesAssembly.GetTypes().Where(t => typeof(HttpServerModule).IsAssignableFrom(t)))
            {
                ServerModuleAttribute module = type.GetCustomAttribute<ServerModuleAttribute>();
                if (module != null)
                    modules[module.Name] = type;
            }
        }

        public void SetCheckLicenseMethod(Func<bool> method)
        {
            checkLicense = method;
        }

        public void Start(string prefix)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            listener?.Close();
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            JObject reply;
            int status = 500;
            try
            {
                string[] path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                MethodInfo method = null;
                if (path.Length == 2 && modules.TryGetValue(path[0], out Type type))
                    method = type.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<ServerMethodAttribute>()?.Name == path[1]);
                if (method == null || context.Request.HttpMethod != "POST")
                {
                    status = 404;
                    reply = ClientMsg.GetErrorMsgJson("Метод не найден", "NOT_FOUND");
                }
                else
                {
                    reply = Invoke(method, context);
                    status = 200;
                }
            }
            catch (ServerException e)
            {
                reply = e.Json;
            }
            catch (Exception e)
            {
                reply = ClientMsg.GetErrorMsgJson(e.Message, "SERVER_ERROR");
            }
            byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JObject Invoke(MethodInfo method, HttpListenerContext context)
        {
            HttpServerModule module = (HttpServerModule)Activator.CreateInstance(method.DeclaringType, true);
            module.Context = context;
            module.LicenseCheck = checkLicense;
            if (!module.CheckLicense())
                throw new ServerException(ClientMsg.GetErrorMsgJson("Лицензия недействительна", "INVALID_LICENSE"));

            string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            JObject body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            object[] args = method.GetParameters().Select(p => Bind(p, body)).ToArray();
            return (JObject)method.Invoke(module, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        private static object Bind(ParameterInfo parameter, JObject body)
        {
            string name = parameter.GetCustomAttribute<JSONParamAttribute>()?.Name ?? parameter.Name;
            JToken token = body[name];
            if (token == null || token.Type == JTokenType.Null)
            {
                if (parameter.GetCustomAttribute<NotRequiredAttribute>() == null)
                    throw new ServerException(ClientMsg.GetErrorMsgJson("Не указан параметр " + name, "PARAM_MISSING"));
                return parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }
            if (parameter.GetCustomAttribute<JSONArrayParamAttribute>() != null)
                return token as JArray;
            return token.ToObject(parameter.ParameterType);
        }
    }
}
