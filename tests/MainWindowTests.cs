using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static ItemManiaAutoRelist.Tests.MainWindowDriver;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// The main window as the login dialog hands it over: a buyer session whose licence allows a
    /// number of accounts, with per-account folders under a temporary home.
    /// </summary>
    public class MainWindowTests
    {
        [Fact]
        public void WindowOpensOneDashboardPerListedAccountAndSwitchesBetweenThem()
        {
            UiThread.Run(() =>
            {
                MainForm form = OpenMainWindow(licensedAccounts: 3, listedAccounts: 2);
                try
                {
                    List<Control> cards = FindByTag(form, "account-card");
                    Assert.Equal(2, cards.Count);
                    Assert.True(cards[0].Visible);
                    Assert.False(cards[1].Visible);
                    Assert.Equal(2, Descendants(form).OfType<SidebarAccountButton>().Count(button => button.Visible));

                    Descendants(form).OfType<SidebarAccountButton>().ElementAt(1).PerformClick();
                    Pump();

                    Assert.False(cards[0].Visible);
                    Assert.True(cards[1].Visible);
                    Assert.Contains(Descendants(form).OfType<Button>(), button => button.Text == "계정2 설정");

                    // The settings drawer opens with its content below the header.
                    ((Button)PrivateField(form, "_optionsButton")).PerformClick();
                    Control drawerContent = FindByTag(form, "drawer-content").Single();
                    Assert.True(PumpUntil(() => drawerContent.Parent.Visible, TimeSpan.FromSeconds(5)));
                    Assert.True(drawerContent.Top >= drawerContent.Parent.Controls.OfType<TableLayoutPanel>().Single().Bottom);
                }
                finally
                {
                    CloseMainWindow(form, TimeSpan.FromSeconds(15));
                }
            });
        }

        [Fact]
        public void RecordWorkspaceTogglesAndShowsNewLines()
        {
            UiThread.Run(() =>
            {
                MainForm form = OpenMainWindow(licensedAccounts: 1, listedAccounts: 1);
                try
                {
                    Button record = Descendants(form).OfType<Button>().Single(button => button.Text == "◷  작업 기록");
                    record.PerformClick();
                    Pump();

                    Panel workspace = (Panel)FindByTag(form, "log-workspace").Single();
                    Assert.True(workspace.Visible);
                    Assert.False(FindByTag(form, "account-card").Single().Visible);
                    TextBox allLogs = Descendants(workspace).OfType<TextBox>().Single();
                    Assert.Contains("프로그램을 실행했습니다.", allLogs.Text);

                    // A line logged while the workspace is open is appended to it at once.
                    Descendants(workspace).OfType<Button>().Single(button => button.Text == "집계 초기화").PerformClick();
                    Pump();
                    Assert.Contains("계정별 재등록 집계를 초기화했습니다.", allLogs.Text);

                    record.PerformClick();
                    Pump();
                    Assert.False(workspace.Visible);
                    Assert.True(FindByTag(form, "account-card").Single().Visible);
                }
                finally
                {
                    CloseMainWindow(form, TimeSpan.FromSeconds(15));
                }
            });
        }

        [Fact]
        public void AddingAnAccountStaysWithinTheLicenceAndOffersAPurchaseAtTheLimit()
        {
            UiThread.Run(() =>
            {
                MainForm form = OpenMainWindow(licensedAccounts: 2, listedAccounts: 1);
                var openedDialogs = new List<string>();
                using (var dialogCloser = new Timer { Interval = 50 })
                {
                    // Anything the add button opens on top of the window is noted and closed.
                    dialogCloser.Tick += delegate
                    {
                        foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                        {
                            if (open != form && open.Visible)
                            {
                                openedDialogs.Add(open.GetType().Name);
                                open.Close();
                            }
                        }
                    };
                    dialogCloser.Start();
                    try
                    {
                        Button add = (Button)FindByTag(form, "side-add-button").Single();
                        add.PerformClick();
                        Pump();

                        Assert.Equal(2, FindByTag(form, "account-card").Count);
                        Assert.True(FindByTag(form, "account-card")[1].Visible);
                        Assert.Equal(2, BuyerRegularAccountCountStore.GetCount(2));
                        Assert.Empty(openedDialogs);

                        // At the licence's limit no slot is added; the additional-account purchase
                        // opens instead, and closing it unpaid leaves two accounts.
                        add.PerformClick();
                        Pump();

                        Assert.Equal(new[] { "ProductPurchaseDialog" }, openedDialogs.ToArray());
                        Assert.Equal(2, FindByTag(form, "account-card").Count);
                        Assert.Equal(2, BuyerRegularAccountCountStore.GetCount(2));
                    }
                    finally
                    {
                        dialogCloser.Stop();
                        CloseMainWindow(form, TimeSpan.FromSeconds(15));
                    }
                }
            });
        }

        private static MainForm OpenMainWindow(int licensedAccounts, int listedAccounts)
        {
            TestStorage.InitializeNewUser();
            BuyerRegularAccountCountStore.SaveCount(listedAccounts);
            return MainWindowDriver.OpenMainWindow("buyer", "테스트 구매자", licensedAccounts);
        }

        private static List<Control> FindByTag(Control root, string tag)
        {
            return Descendants(root).Where(control => string.Equals(control.Tag as string, tag, StringComparison.Ordinal)).ToList();
        }
    }
}
