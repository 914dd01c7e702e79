using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MelnoZo.Tests
{
    public class StoreListTests
    {
        private static List<StoreRecord> Load(string served)
        {
            using (WebStub web = new WebStub(new Dictionary<string, string> { { "/data.enc", served } }))
            {
                Environment.SetEnvironmentVariable("STORE_DATA_URL", web.Url + "data.enc");
                try { return new ReadinessEngine().LoadStoreRecords(); }
                finally { Environment.SetEnvironmentVariable("STORE_DATA_URL", null); }
            }
        }

        [Fact]
        public void LoadsTheStoredListWithColumnsFoundByHeader()
        {
            // stubs/data.enc puts the id first and the expiry date last.
            List<StoreRecord> stores = Load(File.ReadAllText(Path.Combine(WebStub.Repo(), "stubs", "data.enc")));

            Assert.Equal(3, stores.Count);
            Assert.Equal("CH001", stores[0].Id);
            Assert.Equal("PrileVo Quận 1", stores[0].StoreName);
            Assert.Equal("203.0.113.10, 127.0.0.1", stores[0].AllowedIp);
            Assert.Equal("PRLQ1", stores[0].PcName);
            Assert.Equal("2027-12-31", stores[0].DateExp);
            // An empty expiry date carries the one above it.
            Assert.Equal("2027-12-31", stores[1].DateExp);
        }

        [Theory]
        [InlineData("not an encrypted list", "PRILEVO_ENC_V1")]
        [InlineData("PRILEVO_ENC_V1:AAAAAAAAAAAAAAAAAAAAAA==", "Khong giai ma duoc")]
        [InlineData("header-only", "khong co danh sach cua hang")]
        [InlineData("short-rows", "Khong doc duoc cua hang nao")]
        public void RefusesAListItCannotUse(string served, string message)
        {
            if (served == "header-only") served = WebStub.Encrypt("StoreId,StoreName,AllowedIp,PcName,ExpiryDate\n");
            if (served == "short-rows") served = WebStub.Encrypt("StoreId,StoreName,AllowedIp\nCH1,A,1.2.3.4\n");

            Exception error = Assert.ThrowsAny<Exception>(() => Load(served));

            Assert.Contains(message, error.Message);
        }

        [Fact]
        public void PublicIpComesFromTheServiceOrIsUnknown()
        {
            using (WebStub web = new WebStub(new Dictionary<string, string> { { "/ip", " 127.0.0.1\n" } }))
            {
                try
                {
                    Environment.SetEnvironmentVariable("PUBLIC_IP_URL", web.Url + "ip");
                    Assert.Equal("127.0.0.1", new ReadinessEngine().GetPublicIP());
                    Environment.SetEnvironmentVariable("PUBLIC_IP_URL", "http://127.0.0.1:" + WebStub.FreePort() + "/ip");
                    Assert.Equal("UNKNOWN", new ReadinessEngine().GetPublicIP());
                }
                finally { Environment.SetEnvironmentVariable("PUBLIC_IP_URL", null); }
            }
        }
    }
}
