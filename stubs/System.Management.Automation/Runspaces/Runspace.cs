// Stands in for the remoting client of the package System.Management.Automation, which has no
// WSMan client outside Windows.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace System.Management.Automation.Runspaces
{
    /// <summary>
    /// A shell on the remote server. Each request posts the commands of one pipeline as JSON, with
    /// Basic credentials, and the server answers the pipeline's output as a JSON array of strings.
    /// </summary>
    public class Runspace
    {
        private readonly WSManConnectionInfo connectionInfo;
        private HttpClient client;

        internal Runspace(WSManConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;
        }

        /// <summary>
        /// Connects and authenticates with an empty pipeline.
        /// </summary>
        public void Open()
        {
            client = new HttpClient();
            Send(new Command[0]);
        }

        public void Close()
        {
            if (client != null)
            {
                client.Dispose();
                client = null;
            }
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>
        /// Runs the commands as one remote pipeline, in order, and returns what it output. Any
        /// answer but 200 throws with the server's text as the message.
        /// </summary>
        internal Collection<PSObject> Send(IEnumerable<Command> commands)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, connectionInfo.Uri);
            string account = connectionInfo.Credential.UserName + ":" + connectionInfo.Credential.PasswordText;
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(account)));
            request.Content = new StringContent(JsonSerializer.Serialize(commands), Encoding.UTF8, "application/json");

            using (HttpResponseMessage response = client.Send(request))
            {
                string body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new HttpRequestException(body, null, response.StatusCode);
                }
                Collection<PSObject> output = new Collection<PSObject>();
                foreach (string text in JsonSerializer.Deserialize<string[]>(body))
                {
                    output.Add(new PSObject(text));
                }
                return output;
            }
        }
    }
}
