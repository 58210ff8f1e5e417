// Stand-in for a TOPdesk server, which can't be had here: serves, on localhost only, the REST calls that
// TDatasourceTOPDesk makes (operator login, persons, branches, branch details) from a JSON data file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace TOPDeskServer
{
    public class TTOPDeskServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly JObject mData;
        private readonly HashSet<string> mTokens = new HashSet<string>();
        public TTOPDeskServer(int aPort, JObject aData)
        {
            mData = aData;
            mListener.Prefixes.Add("http://localhost:" + aPort + "/");
        }
        public void Start()
        {
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }
        public void Stop()
        {
            mListener.Close();
        }
        private void Listen()
        {
            while (mListener.IsListening)
            {
                HttpListenerContext LContext;
                try
                {
                    LContext = mListener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (var LResponse = LContext.Response)
                {
                    var LText = Answer(LContext.Request, LResponse);
                    if (LText != null)
                    {
                        var LBytes = Encoding.UTF8.GetBytes(LText);
                        LResponse.OutputStream.Write(LBytes, 0, LBytes.Length);
                    }
                }
            }
        }
        private string Answer(HttpListenerRequest aRequest, HttpListenerResponse aResponse)
        {
            var LPath = aRequest.Url.AbsolutePath;
            var LAuthorization = aRequest.Headers["Authorization"] ?? "";
            if (LPath == "/tas/api/login/operator")
            {
                var LCredentials = LAuthorization.StartsWith("Basic ") ? Encoding.Latin1.GetString(Convert.FromBase64String(LAuthorization.Substring(6))) : "";
                if (!mData["operators"].Any(aOperator => (string)aOperator["loginName"] + ":" + (string)aOperator["password"] == LCredentials))
                {
                    aResponse.Redirect("/tas/public/login/form?badlogin=true");
                    return null;
                }
                var LToken = Guid.NewGuid().ToString("N");
                mTokens.Add(LToken);
                return LToken;
            }
            if (!LAuthorization.StartsWith("TOKEN id=\"") || !mTokens.Contains(LAuthorization.Substring(10).TrimEnd('"')))
            {
                aResponse.StatusCode = 401;
                return null;
            }
            if (LPath == "/tas/api/persons")
            {
                var LStart = int.Parse(aRequest.QueryString["start"] ?? "0");
                var LPageSize = Math.Min(int.Parse(aRequest.QueryString["page_size"] ?? "10"), 100);
                return new JArray(mData["persons"].Skip(LStart).Take(LPageSize)).ToString();
            }
            if (LPath == "/tas/api/branches")
            {
                return mData["branches"].ToString();
            }
            var LBranch = mData["branches"].FirstOrDefault(aBranch => LPath == "/tas/api/branches/id/" + (string)aBranch["id"]);
            if (LBranch == null)
            {
                aResponse.StatusCode = 404;
                return null;
            }
            return LBranch.ToString();
        }
        public static void Main(string[] aArguments)
        {
            new TTOPDeskServer(int.Parse(aArguments[0]), JObject.Parse(File.ReadAllText(aArguments[1]))).Start();
            Console.WriteLine("TOPdesk stand-in listening on http://localhost:" + aArguments[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
