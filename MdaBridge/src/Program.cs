/*
 * Command-line entry point that runs one operation, named by the first argument and matched
 * case-insensitively, against the server through MdaClient. It prints a JSON object to standard
 * output with success, message and, for some commands, data. Any exception turns into success
 * false, with the exception's message.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MdaBridge
{
    class Program
    {
        static void Main(string[] args)
        {
            JObject result = new JObject();
            result["success"] = true;
            result["message"] = "ok";

            try
            {
                if (args.Length < 1)
                {
                    throw new Exception("Has no args");
                }

                // Each branch creates, starts and disposes its own client inside a using block, so
                // the connection is stopped even when a later step throws.
                if (args.ElementAtOrDefault(0).Equals("GetMachineInfo", StringComparison.OrdinalIgnoreCase))
                {
                    using (MdaClient client = new MdaClient())
                    {
                        client.Start();
                        result["data"] = client.GetMachineInfo();
                    }
                }
                else if (args.ElementAtOrDefault(0).Equals("SetBacklight", StringComparison.OrdinalIgnoreCase))
                {
                    using (MdaClient client = new MdaClient())
                    {
                        client.Start();
                        if (args.Length < 2)
                        {
                            throw new Exception("Missing param");
                        }
                        // The second argument must parse as a double from 0 to 1 inclusive; for
                        // example, 0.5 passes, while 1.2 gives "Param out of range".
                        if (!double.TryParse(args.ElementAtOrDefault(1), out var value))
                        {
                            throw new Exception("Param error");
                        }
                        if (value < 0 || value > 1)
                        {
                            throw new Exception("Param out of range");
                        }
                        result["data"] = client.SetBacklight(value);
                    }
                }
                else if (args.ElementAtOrDefault(0).Equals("Reset", StringComparison.OrdinalIgnoreCase))
                {
                    using (MdaClient client = new MdaClient())
                    {
                        client.Start();
                        // Reset sets no data, so a successful run prints only success and message.
                        client.Reset();
                    }
                }
                else
                {
                    throw new Exception("Unknown method");
                }
            }
            catch (Exception e)
            {
                result["success"] = false;
                result["message"] = e.Message;
            }

            Console.WriteLine(result.ToString());
        }
    }
}
