using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MelnoZo.Tests
{
    public class MainFormTests
    {
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        [Fact]
        public void StoreIsPickedByIpThenSearchedAndPickedByHand()
        {
            string list = File.ReadAllText(Path.Combine(WebStub.Repo(), "stubs", "data.enc"));
            using (WebStub web = new WebStub(new Dictionary<string, string> { { "/data.enc", list }, { "/ip", "127.0.0.1" } }))
            {
                Environment.SetEnvironmentVariable("STORE_DATA_URL", web.Url + "data.enc");
                Environment.SetEnvironmentVariable("PUBLIC_IP_URL", web.Url + "ip");
                try
                {
                    using (MainForm form = new MainForm(new string[0]))
                    {
                        TextBox store = Field<TextBox>(form, "_storeCombo");
                        ListBox suggestions = Field<ListBox>(form, "_storeSuggestions");
                        form.Show();
                        for (int i = 0; i < 400 && store.Text == ""; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(50);
                        }

                        // 127.0.0.1 is the second address that CH001 lists.
                        Assert.Equal("CH001 - PrileVo Quận 1", store.Text);
                        Assert.Equal("CH001", Field<StoreRecord>(form, "_selectedStore").Id);

                        store.Text = "Thủ";
                        Assert.True(suggestions.Visible);
                        Assert.Equal(new[] { "CH002 - PrileVo Thủ Đức" }, suggestions.Items.Cast<string>());
                        Assert.Null(Field<StoreRecord>(form, "_selectedStore"));

                        store.Text = "prilevo";
                        suggestions.SelectedIndex = 2;
                        typeof(MainForm).GetMethod("CommitStoreSuggestion", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);

                        Assert.Equal("CH003 - PrileVo Hà Nội", store.Text);
                        Assert.Equal("CH003", Field<StoreRecord>(form, "_selectedStore").Id);
                        Assert.False(suggestions.Visible);
                        form.Close();
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("STORE_DATA_URL", null);
                    Environment.SetEnvironmentVariable("PUBLIC_IP_URL", null);
                }
            }
        }
    }
}
