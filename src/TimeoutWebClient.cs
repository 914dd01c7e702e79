using System;
using System.Net;

namespace MelnoZo {
    // A WebClient whose requests give up after the given number of milliseconds.
    sealed class TimeoutWebClient : WebClient {
        private readonly int _timeoutMs;

        public TimeoutWebClient(int timeoutMs) { _timeoutMs = timeoutMs; }

        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = _timeoutMs;
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null) http.ReadWriteTimeout = _timeoutMs;
            return request;
        }
    }
}
