// Stand-in for the management server that runs on the interactive display; it is not that server.
// It listens on the named pipe that MdaBridge's client uses and answers each request with the value
// that a JSON settings file holds under "Service.Method", printing one line for each request.
using System;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MdaServer
{
    class Program
    {
        private const string PipeName = "com.cvte.maxhub.mdaserver";

        /// <summary>
        /// Usage: MdaServer.exe [settings.json]; without an argument, mdaserver.json beside the
        /// program is read. Serves one connection after another until it is stopped.
        /// </summary>
        static void Main(string[] args)
        {
            string settingsFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mdaserver.json");
            JObject settings = JObject.Parse(File.ReadAllText(settingsFile));
            Console.WriteLine($"Listening on {PipeName}");
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    BinaryReader reader = new BinaryReader(pipe);
                    BinaryWriter writer = new BinaryWriter(pipe);
                    try
                    {
                        while (true)
                        {
                            writer.Write(Answer(settings, JObject.Parse(reader.ReadString())).ToString());
                            writer.Flush();
                        }
                    }
                    catch (IOException)
                    {
                        // The client closed the connection.
                    }
                }
            }
        }

        /// <summary>
        /// A method that the settings lack is answered with ReturnCode 404 and a message.
        /// </summary>
        private static JObject Answer(JObject settings, JObject request)
        {
            string method = $"{request["ServiceName"]}.{request["MethodName"]}";
            Console.WriteLine($"{method} {request["Arguments"]?.ToString(Formatting.None)}");
            JObject answer = new JObject();
            if (settings.TryGetValue(method, out JToken value))
            {
                answer["ReturnCode"] = 200;
                answer["ReturnValue"] = value;
            }
            else
            {
                answer["ReturnCode"] = 404;
                answer["Message"] = $"{method} is not supported by this device";
            }

            return answer;
        }
    }
}
