using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Queue;

namespace RiftbreakerTwitchChaos.Tray.Protocol
{
    /// <summary>
    /// Takes one DisasterRequest as JSON per POST on http://localhost:21111/ and answers with its
    /// DeliveryResult as JSON once the request is rejected or completed. Each request is handled
    /// without waiting for the one before, so one slow request holds up no other.
    /// </summary>
    internal sealed class RequestListener : IDisposable
    {
        private const string Prefix = "http://localhost:21111/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly DisasterDeliveryQueue _queue;
        private readonly RollingLog _log;

        public RequestListener(DisasterDeliveryQueue queue, RollingLog log)
        {
            _queue = queue;
            _log = log;
            _listener.Prefixes.Add(Prefix);
        }

        public void Start()
        {
            _listener.Start();
            _log.Info("Listening for requests on " + Prefix);
            Task.Run(() => AcceptAsync());
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (!_listener.IsListening) { return; }
                catch (Exception exception) { _log.Warn("Request listener failed: " + exception.Message); continue; }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            DisasterRequest request = null;
            // A body that is no request, or no JSON at all, is answered invalid_request.
            try { using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request = _json.Deserialize<DisasterRequest>(reader.ReadToEnd()); }
            catch (Exception exception) { _log.Warn("Unreadable request: " + exception.Message); }
            if (request == null) { Reply(context, new DeliveryResult(null, "invalid_request")); return; }

            QueueSubmission submission = _queue.Enqueue(request, result => Reply(context, result));
            if (!submission.Accepted) Reply(context, new DeliveryResult(request.RequestId, submission.Error));
        }

        private void Reply(HttpListenerContext context, DeliveryResult result)
        {
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(_json.Serialize(result));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception exception) { _log.Warn("Could not answer request " + result.RequestId + ": " + exception.Message); }
        }

        public void Dispose()
        {
            // Stop comes first: under Mono, Close alone leaves IsListening true.
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
