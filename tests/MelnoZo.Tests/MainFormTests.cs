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
        private static FieldInfo FieldInfo(string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)FieldInfo(name).GetValue(form);
        }

        /// <summary>Runs the window's messages until done is true, for 20 s at most.</summary>
        private static void Pump(Func<bool> done)
        {
            for (int i = 0; i < 400 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Shows the window as Program does, with stubs/data.enc and the public IP 127.0.0.1
        /// served, and runs the test once the list is loaded and the store is picked by IP.
        /// </summary>
        private static void WithLoadedForm(Action<MainForm, WebStub> test)
        {
            string list = File.ReadAllText(Path.Combine(WebStub.Repo(), "stubs", "data.enc"));
            using (WebStub web = new WebStub(new Dictionary<string, string> { { "/data.enc", list }, { "/ip", "127.0.0.1" } }))
            {
                Environment.SetEnvironmentVariable("STORE_DATA_URL", web.Url + "data.enc");
                Environment.SetEnvironmentVariable("PUBLIC_IP_URL", web.Url + "ip");
                Environment.SetEnvironmentVariable("REPORT_FORM_URL", web.Url + "formResponse");
                try
                {
                    using (MainForm form = new MainForm(new string[0]))
                    {
                        form.Show();
                        Pump(() => Field<TextBox>(form, "_storeCombo").Text != "");
                        test(form, web);
                    }
                }
                finally
                {
                    foreach (string name in new[] { "STORE_DATA_URL", "PUBLIC_IP_URL", "REPORT_FORM_URL" })
                        Environment.SetEnvironmentVariable(name, null);
                }
            }
        }

        /// <summary>
        /// Runs the action while a timer closes every other open window, which under Mono makes
        /// a message box return Cancel, and gives the titles of the windows it closed.
        /// </summary>
        private static List<string> CloseDialogs(MainForm form, Action action)
        {
            List<string> titles = new List<string>();
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                    {
                        titles.Add(dialog.Text);
                        dialog.Close();
                    }
                };
                timer.Start();
                action();
            }
            return titles;
        }

        [Fact]
        public void StoreIsPickedByIpThenSearchedAndPickedByHand()
        {
            WithLoadedForm((form, web) =>
            {
                TextBox store = Field<TextBox>(form, "_storeCombo");
                ListBox suggestions = Field<ListBox>(form, "_storeSuggestions");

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
            });
        }

        [Fact]
        public void ScanStartsOnlyWithAPcNumberTheStoreOfThisIpAndAYesToWps()
        {
            WithLoadedForm((form, web) =>
            {
                Button scan = Field<Button>(form, "_scanButton");
                List<string> titles = CloseDialogs(form, scan.PerformClick);

                Field<TextBox>(form, "_pcNumber").Text = "2";
                Field<TextBox>(form, "_storeCombo").Text = "CH002";
                titles.AddRange(CloseDialogs(form, scan.PerformClick));

                // 127.0.0.1 is the second address that CH001 lists; the WPS question is declined.
                Field<TextBox>(form, "_storeCombo").Text = "CH001";
                titles.AddRange(CloseDialogs(form, scan.PerformClick));

                Assert.Equal(new[] { "Chưa nhập Số Máy", "Sai Cửa Hàng", "Gỡ và chặn WPS" }, titles);
                Assert.True(scan.Enabled);
                Assert.False(Field<bool>(form, "_scanning"));
                Assert.Empty(web.Posts);
            });
        }

        [Fact]
        public void IdleCountdownClosesTheWindowButAScanKeepsItOpen()
        {
            WithLoadedForm((form, web) =>
            {
                FieldInfo("_scanning").SetValue(form, true);
                Assert.Equal(new[] { "Đang xử lý" }, CloseDialogs(form, form.Close));
                Assert.True(form.Visible);

                // The pointer rests on the window, so the box's closing reports mouse moves, which
                // restart the countdown: they are let through first.
                DateTime settled = DateTime.Now.AddSeconds(1);
                Pump(() => DateTime.Now > settled);
                FieldInfo("_scanning").SetValue(form, false);
                FieldInfo("_idleSecondsLeft").SetValue(form, 2);
                Pump(() => form.IsDisposed);
                Assert.True(form.IsDisposed);
            });
        }
    }
}
