/*
 * Wraps an IPC client bound to one fixed server name and sends it JSON requests that name a remote
 * service, a method and an argument array, then reads a JSON reply whose ReturnCode 200 means
 * success. The constructor wires up the callbacks and event handlers, Start connects, and Dispose
 * stops the connection; Program calls Start before any request. Replies with any other code are
 * logged to DebugView instead of raising errors.
 */
using System;
using System.IO;
using MAXHUB.WCF.Framework;
using MAXHUB.WCF.Network;
using Newtonsoft.Json.Linq;

namespace MdaBridge
{
    class MdaClient : IDisposable
    {
        private const string MdaServerName = "com.cvte.maxhub.mdaserver";
        private readonly ClientService m_client;

        public MdaClient()
        {
            // The client's own name includes the current process id, so instances running at the
            // same time register under distinct names.
            m_client = new ClientService($"NorverexDMS-{System.Diagnostics.Process.GetCurrentProcess().Id}");
            m_client.RegisterResponder(OnResponse);
            m_client.RegisterNotifier(OnNotify);
            m_client.ServerStateChanged += Client_ServerStateChanged;
            m_client.ServerFaulted += MdaClientOnServerFaulted;
            m_client.ErrorOccurred += MdaClientOnErrorOccurred;
        }

        private void Client_ServerStateChanged(object sender, ServiceState e)
        {
            DebugView.Output($"Mda server satate: {e}");
        }

        public void Start()
        {
            m_client.Start(MdaServerName);
        }

        public void Stop()
        {
            m_client.Stop(true);
        }

        public JObject GetMachineInfo()
        {
            // Each field starts as an empty string, so the returned object has the same keys even
            // when a query fails.
            JObject info = new JObject();
            info["ProductModel"] = "";
            info["ChipPlatform"] = "";
            info["SerialNumber"] = "";
            info["TouchVersion"] = "";

            // The same header (server name and 5000) is reused for all three requests, and obj is
            // reused as well, with its four keys overwritten before each call.
            RequestMessageHeader header = new RequestMessageHeader(MdaServerName, 5000, null);
            JObject obj = new JObject();
            ResponseMessage resp;
            JObject val;

            obj["ServiceName"] = "MachineUpgradeMdaService";
            obj["MethodName"] = "GetModuleName";
            obj["Timeout"] = 0;
            obj["Arguments"] = new JArray();
            resp = m_client.Request(new RequestMessage(header, obj.ToString()));
            // A reply with ReturnCode 200 supplies ReturnValue for the field; any other code
            // leaves the empty string in place and logs the raw reply content. JObject.Parse
            // throws if the content is not valid JSON.
            val = JObject.Parse(resp.Content);
            if ((int)val["ReturnCode"] == 200)
            {
                info["ProductModel"] = val["ReturnValue"];
            }
            else
            {
                DebugView.Output($"MachineUpgradeMdaService.GetModuleName: {resp.Content}");
            }

            obj["ServiceName"] = "MachineUpgradeMdaService";
            obj["MethodName"] = "GetChipName";
            obj["Timeout"] = 0;
            obj["Arguments"] = new JArray();
            resp = m_client.Request(new RequestMessage(header, obj.ToString()));
            val = JObject.Parse(resp.Content);
            if ((int)val["ReturnCode"] == 200)
            {
                info["ChipPlatform"] = val["ReturnValue"];
            }
            else
            {
                DebugView.Output($"MachineUpgradeMdaService.GetChipName: {resp.Content}");
            }

            obj["ServiceName"] = "MachineActivationMdaService";
            obj["MethodName"] = "GetSN";
            obj["Timeout"] = 0;
            obj["Arguments"] = new JArray();
            resp = m_client.Request(new RequestMessage(header, obj.ToString()));
            val = JObject.Parse(resp.Content);
            if ((int)val["ReturnCode"] == 200)
            {
                info["SerialNumber"] = val["ReturnValue"];
            }
            else
            {
                DebugView.Output($"MachineActivationMdaService.GetSN: {resp.Content}");
            }

            return info;
        }

        public bool SetBacklight(double light)
        {
            JObject jObject = new JObject();
            jObject["ServiceName"] = "ScreenMdaService";
            jObject["MethodName"] = "SetBacklight";
            jObject["Timeout"] = 0;
            // The level is sent as the only element of the Arguments array; Program passes only
            // values from 0 to 1.
            jObject["Arguments"] = new JArray(light);

            RequestMessageHeader header = new RequestMessageHeader(MdaServerName, 5000, null);
            RequestMessage req = new RequestMessage(header, jObject.ToString());
            ResponseMessage resp = m_client.Request(req);
            JObject ret = JObject.Parse(resp.Content);
            if ((int)ret["ReturnCode"] != 200)
            {
                DebugView.Output($"ScreenMdaService.SetBacklight: {resp.Content}");
                return false;
            }

            return true;
        }

        public void Reset()
        {
            JObject jObject = new JObject();
            jObject["ServiceName"] = "MachineResetMdaService";
            jObject["MethodName"] = "Reset";
            jObject["Timeout"] = 0;
            jObject["Arguments"] = new JArray();

            RequestMessageHeader header = new RequestMessageHeader(MdaServerName, 5000, null);
            RequestMessage req = new RequestMessage(header, jObject.ToString());
            m_client.Request(req);
        }

        /// <summary>
        /// Handler for messages the server sends to this client; it answers every one with an empty
        /// string.
        /// </summary>
        private string OnResponse(string serverName, string message)
        {
            return "";
        }

        /// <summary>
        /// Server notifications and fault events are accepted and discarded.
        /// </summary>
        private void OnNotify(string serverName, string message)
        {
        }

        private void MdaClientOnServerFaulted(object sender, EventArgs e)
        {
        }

        private void MdaClientOnErrorOccurred(object sender, ErrorEventArgs e)
        {
            // Errors raised by the client are only written to the debug output.
            DebugView.Output(e.GetException());
        }

        public void Dispose()
        {
            // Disposing stops the client, which is how the using blocks in Program end the
            // connection.
            Stop();
        }
    }
}
