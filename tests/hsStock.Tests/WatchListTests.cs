/*
 * Drives the main watch-list page: the default stocks and their quote arithmetic checked against
 * stocks.txt, refreshing by itself, giving up with a message when the network is unreachable,
 * deleting with confirmation, keeping the list across restarts, logging unhandled errors and the
 * press effect on an item. Apps started by Phone.Start get cleared settings, while
 * PhoneHost.Start.App reuses the saved list. Quotes arrive asynchronously, so checks poll with
 * WaitUntil.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GaltaDor;
using Xunit;

namespace hsStock.Tests
{
    public class WatchListTests
    {
        /// <summary>
        /// Reads yesterday's close from stocks.txt beside the test binaries, whose lines begin with
        /// the id and a space and end with the close, parsed with the invariant culture so the
        /// decimal point reads the same everywhere.
        /// </summary>
        private static double YesterdayClose(string id)
        {
            string line = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "stocks.txt")).First(l => l.StartsWith(id + " "));
            return double.Parse(line.Split(' ').Last(), CultureInfo.InvariantCulture);
        }

        private static bool AllQuoted(App app) => app.ViewModel.Items.All(stock => stock.Current != null);

        [Fact]
        public void ListsTheDefaultStocksWithLiveQuotesThatRefreshByThemselves()
        {
            var screen = Phone.Start();
            var app = (App)screen.App;
            var updated = (TextBlock)screen.Page.FindName("UpdatedTimeTextBlock");
            var dataTimePattern = new Regex(@"^\(数据更新: 北京时间 \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\)$");
            // Waits for every quote and for the update time in its full date and time form.
            Assert.True(screen.WaitUntil(() => AllQuoted(app) && dataTimePattern.IsMatch(updated.Text ?? ""), 10), screen.Text);

            Assert.Equal(new[] { "sh000001", "sz399001" }, app.ViewModel.Items.Select(stock => stock.Id));
            string page = screen.Text;
            foreach (var stock in app.ViewModel.Items)
            {
                Match row = Regex.Match(page, stock.Name + @"  (\d+\.\d\d) ([+-]\d+\.\d\d) ([+-]\d+\.\d\d)% \((Red|Green)\)");
                Assert.True(row.Success, page);
                double current = double.Parse(row.Groups[1].Value, CultureInfo.InvariantCulture);
                double change = double.Parse(row.Groups[2].Value, CultureInfo.InvariantCulture);
                double yesterday = YesterdayClose(stock.Id);
                // The change must equal current − yesterday to two decimals: 3050.00 against
                // 3012.46 gives +37.54 and 37.54 × 100 / 3012.46 ≈ +1.25%.
                Assert.Equal(current - yesterday, change, 2);
                Assert.Equal(change * 100 / yesterday, double.Parse(row.Groups[3].Value, CultureInfo.InvariantCulture), 2);
                Assert.Equal(change > 0 ? "Red" : "Green", row.Groups[4].Value);
            }

            string dataTime = updated.Text;
            // The update time must move within 6 seconds without a tap.
            Assert.True(screen.WaitUntil(() => updated.Text != dataTime, 6), "the data time did not move");
            screen.Close();
        }

        [Fact]
        public void FailedQuotesAreRetriedEveryTwoSecondsThenRefreshBringsThemBack()
        {
            // Port 9 on the local host takes no connections here, so every quote request fails.
            var screen = Phone.Start(proxy: "http://127.0.0.1:9");
            var app = (App)screen.App;
            DateTime started = DateTime.Now;
            Assert.True(screen.WaitUntil(() => Phone.Output.ToString().Contains("[沪深股市] 更新股票信息失败，请点刷新按钮重试。"), 15));
            // The failure message is expected only after retries, between 5.5 and 12 seconds from
            // the start, not at once.
            Assert.InRange((DateTime.Now - started).TotalSeconds, 5.5, 12);
            Assert.False(AllQuoted(app));

            Phone.PointNetworkAt(Phone.Servers.ProxyUri.ToString());
            screen.Wait(2.5);
            // After the network works again no quotes arrive within 2.5 seconds, so retrying
            // stopped with the message, and only Refresh brings the quotes back.
            Assert.False(AllQuoted(app), "no retry is due after the message");
            screen.Tap("刷新");
            Assert.True(screen.WaitUntil(() => AllQuoted(app), 5), screen.Text);
            screen.Close();
        }

        [Fact]
        public void DeletingAStockAsksFirstAndTheListIsSavedWhenTheAppCloses()
        {
            // The replies cancel the first delete, accept the second and, since the console input
            // carries on into the next app, accept the later delete of 上证指数.
            var screen = Phone.Start("cancel\nok\nok\n");
            screen.Hold("深证成指");
            Assert.Contains("-- menu: [删除]", screen.Text);
            screen.Tap("删除");
            Assert.Contains("[沪深股市] 我们将从您的股票关注列表中删除\"深证成指(深圳: 399001)\"，是否继续？", Phone.Output.ToString());
            Assert.Contains("深证成指", screen.Text);

            screen.Hold("深证成指");
            screen.Tap("删除");
            Assert.DoesNotContain("深证成指", screen.Text);
            screen.Back();
            // Back on the main page closes the app, which saves the list that the next start
            // loads.
            Assert.True(screen.Closed);

            var again = PhoneHost.Start.App();
            Assert.Equal(new[] { "上证指数" }, ((App)again.App).ViewModel.Items.Select(stock => stock.Name));

            // the last stock is deleted while its quote is on the way
            ErrorLogger.PullLogAndDeleteLogFile();
            again.Tap("刷新");
            // Refreshes, then deletes the only stock while its quote may still be on the way; no
            // error may be logged when that response comes back.
            System.Threading.Thread.Sleep(1000);
            again.Hold("上证指数");
            again.Tap("删除");
            again.Wait(1);
            Assert.Null(ErrorLogger.PullLogAndDeleteLogFile());
            again.Close();
        }

        [Fact]
        public void AnUnhandledErrorIsLoggedByAppAndTheAppGoesOn()
        {
            var screen = Phone.Start();
            ErrorLogger.PullLogAndDeleteLogFile();
            // An exception thrown in a dispatcher action must be logged by the app while the page
            // keeps showing.
            Deployment.Current.Dispatcher.BeginInvoke(() => { throw new InvalidOperationException("出错了 in a queued action"); });
            screen.Wait(0.5);
            Assert.Contains("出错了 in a queued action", ErrorLogger.PullLogAndDeleteLogFile());
            Assert.Contains("上证指数", screen.Text);
            screen.Close();
        }

        [Fact]
        public void APressedStockMovesThreePixelsRightAndDownAndComesBack()
        {
            var screen = Phone.Start();
            FrameworkElement item = null;
            Thickness pressed = default(Thickness);
            screen.Page.MouseLeftButtonDown += (sender, e) =>
            {
                // Records the margin while the button is down, on the parent of the element that
                // was pressed.
                item = ((FrameworkElement)e.OriginalSource).Parent;
                pressed = item.Margin;
            };
            screen.Tap("上证指数");
            Assert.IsType<PushDownEffectGrid>(item);
            Assert.Equal(new Thickness(3, 3, 0, 0), pressed);
            // Pressed, the item takes a margin of 3,3,0,0, moving it right and down within the
            // same space; released, it returns to 0,0,3,3.
            Assert.Equal(new Thickness(0, 0, 3, 3), item.Margin);
            screen.Close();
        }
    }
}
