/*
 * Drives the app's pages end to end through a PhoneScreen started by Phone.Start, asserting on the
 * rendered page text, on requests recorded by the stub servers, and on console output, where
 * message boxes, e-mail and marketplace tasks are written. Each test starts an app with cleared
 * settings, and the answers string fed to Phone.Start is read as the replies to message boxes, one
 * line each, in order. Search results and quotes arrive asynchronously, so the helpers poll with
 * WaitUntil instead of asserting at once.
 */
using System;
using System.Linq;
using GaltaDor;
using WindowsPhone;
using Xunit;

namespace hsStock.Tests
{
    public class PagesTests
    {
        /// <summary>
        /// Polls the page text until it contains text or the timeout passes and returns whether it
        /// appeared; callers pass screen.Text as the assertion message so a failure shows the page.
        /// </summary>
        private static bool Shows(PhoneScreen screen, string text, double seconds = 5)
        {
            return screen.WaitUntil(() => screen.Text.Contains(text), seconds);
        }

        /// <summary>
        /// True once every stock in the watch list has a Current price, that is, once each has
        /// received its first quote; waits at most 10 seconds.
        /// </summary>
        private static bool AllQuoted(PhoneScreen screen)
        {
            return screen.WaitUntil(() => ((App)screen.App).ViewModel.Items.All(stock => stock.Current != null), 10);
        }

        [Fact]
        public void AddStockSearchesSinaAndAddsAResultToTheWatchList()
        {
            var screen = Phone.Start();
            screen.Tap("添加");
            Assert.StartsWith("== AddStock ==", screen.Text);

            // An empty query must not reach the search endpoint; the half-second wait gives a
            // stray request time to be recorded before the check.
            screen.Tap("查询");
            screen.Wait(0.5);
            Assert.DoesNotContain(Phone.Servers.Requests, request => request.Contains("search.php"));

            screen.Type("QueryTextBox", "浦发");
            // Both tapping the button and pressing Enter in the query box start a search.
            screen.Tap("查询");
            Assert.True(Shows(screen, "浦发银行  [添加]"), screen.Text);

            screen.Type("QueryTextBox", "没有这只股票");
            screen.Enter("QueryTextBox");
            // A query with no match shows the not-found message and no add buttons.
            Assert.True(Shows(screen, "没有找到相关的股票"), screen.Text);
            Assert.DoesNotContain("[添加]", screen.Text);

            screen.Type("QueryTextBox", "银行");
            screen.Enter("QueryTextBox");
            Assert.True(Shows(screen, "平安银行(000001)  [添加]"), screen.Text);
            // Each result reads as name(code) followed by an add button, and the previous
            // not-found message must be gone.
            Assert.Contains("浦发银行(600000)  [添加]\n工商银行(601398)  [添加]\n中国银行(601988)  [添加]\n", screen.Text);
            Assert.DoesNotContain("没有找到相关的股票", screen.Text);

            // The tap adds 浦发银行, whose button then reads as added and is disabled while the other
            // results stay addable.
            screen.Tap("添加");
            Assert.Contains("浦发银行(600000)  [已添加] (disabled)\n工商银行(601398)  [添加]", screen.Text);
            screen.Back();
            Assert.True(AllQuoted(screen), screen.Text);
            // Back on the main page the added stock is quoted like the defaults: price, change and
            // percent change, each with two decimals.
            Assert.Matches(@"浦发银行  \d+\.\d\d [+-]?\d+\.\d\d [+-]?\d+\.\d\d%", screen.Text);

            // the list is saved when the app is deactivated, and the next start loads it
            screen.Deactivate();
            // PhoneHost.Start.App starts a new app without clearing settings, unlike Phone.Start,
            // so it loads the list saved on deactivation: the two default indexes followed by the
            // added stock.
            var again = PhoneHost.Start.App();
            Assert.Equal(new[] { "sh000001", "sz399001", "sh600000" }, ((App)again.App).ViewModel.Items.Select(stock => stock.Id));
            again.Close();
        }

        [Fact]
        public void StockDetailShowsTheQuoteChartsBulletinsAndNewsOfTheStock()
        {
            // The first delete confirmation is cancelled and the second accepted.
            var screen = Phone.Start("cancel\nok\n");
            Assert.True(AllQuoted(screen), screen.Text);
            screen.Tap("上证指数");
            string page = screen.Text;
            Assert.StartsWith("== StockDetail ==\n上证指数(上海: 000001)\n<行情> | 走势图 | 公告 | 新闻\n", page);
            // Yesterday's close, high and low are fixed by the stub quote, and the limits are 10%
            // either side of yesterday's close: 3012.46 × 1.1 = 3313.706 shows 3313.71 and × 0.9 =
            // 2711.214 shows 2711.21.
            Assert.Matches(@"今开\n\d+\.\d\d \((Red|Green)\)\n昨收\n3012\.46\n最高\n3072\.71 \(Red\)\n最低\n2952\.21 \(Green\)\n"
                + @"涨停\n3313\.71 \(Red\)\n跌停\n2711\.21 \(Green\)\n卖价\n\d+\.\d\d\n买价\n\d+\.\d\d\n成交量\n\d+手\n成交额\n\d+\.\d\d万\n"
                + @"\(数据更新: 北京时间 [-\d]+ [:\d]+\)\n", page);

            string dataTime = page.Split('\n').First(line => line.StartsWith("(数据更新"));
            // The captured data-time line must change within 6 seconds with no tap, so the detail
            // page refreshes its quote by itself.
            Assert.True(screen.WaitUntil(() => !screen.Text.Contains(dataTime), 6), "the quote did not refresh by itself");

            screen.Tap("走势图");
            const string charts = "[image: http://3g.sina.com.cn/3g/static/images/finance/stock/";
            Assert.Contains(charts + "daily2/big/sh000001.gif?", screen.Text);
            // Minute charts use the mid-size images, while the K-line and time-share charts use
            // the big ones; each button swaps the image path.
            foreach (var (button, chart) in new[] { ("5分", "5min/mid"), ("15分", "15min/mid"), ("30分", "30min/mid"),
                ("日K", "k/daily2/big"), ("周K", "k/week2/big"), ("月K", "k/month2/big"), ("分时", "daily2/big") })
            {
                screen.Tap(button);
                Assert.Contains(charts + chart + "/sh000001.gif?", screen.Text);
            }

            screen.Tap("公告");
            Assert.Contains("[web: http://stock1.sina.cn/prog/wapsite/stock/v2/bulletin_info.php?code=sh000001&vt=3]", screen.Text);
            screen.Tap("新闻");
            Assert.Contains("[web: http://stock1.sina.cn/prog/wapsite/stock/v2/related_news.php?type=stock&code=sh000001&vt=3]", screen.Text);

            screen.Tap("行情");
            // Counts quote requests for this stock before Refresh; one more must follow within
            // half a second, sooner than the automatic refresh.
            int quotes = Phone.Servers.Requests.Count(request => request.EndsWith("list=sh000001"));
            screen.Tap("刷新");
            Assert.True(screen.WaitUntil(() => Phone.Servers.Requests.Count(request => request.EndsWith("list=sh000001")) > quotes, 0.5));

            screen.Tap("删除");
            // The cancelled confirmation leaves the detail page open; the second, accepted one
            // returns to the main page without the stock.
            Assert.Contains("[沪深股市] 我们将从您的股票关注列表中删除上证指数(上海: 000001)，是否继续？", Phone.Output.ToString());
            Assert.StartsWith("== StockDetail ==", screen.Text);
            screen.Tap("删除");
            Assert.StartsWith("== MainPage ==", screen.Text);
            Assert.DoesNotContain("上证指数", screen.Text);

            screen.Tap("深证成指");
            screen.Tap("关闭");
            Assert.StartsWith("== MainPage ==", screen.Text);
            screen.Close();
        }

        [Fact]
        public void AboutShowsTheAppAndSendsFeedbackWithTheErrorLog()
        {
            var screen = Phone.Start();
            ErrorLogger.PullLogAndDeleteLogFile();
            // Logs 70000 characters, but the feedback body below holds only 64512 of them, so the
            // attached log is cut to that length.
            ErrorLogger.Logging("{0}", new string('错', 70000));
            screen.Tap("关于");
            Assert.Equal("== About ==\n沪深股市\n版本: 1.0\n"
                + "本软件帮助您随时掌握最新的中国沪深股市行情，您可以定制您想关注的股票。恭喜发财！感谢您使用本软件，欢迎提供宝贵意见和建议！\n"
                + "意见反馈:\n[app@publisher.example]\n[评价]\n[更多产品]\n"
                + "声明：股票行情数据来自新浪财经，存在一定延时。股市有风险，入市请谨慎。\n", screen.Text);

            screen.Tap("app@publisher.example");
            string mail = Phone.Output.ToString();
            Assert.Contains("[e-mail] To: app@publisher.example\n[e-mail] Subject: 反馈：Windows Phone沪深股市\n"
                + "[e-mail] Body: \r\n\r\n程序错误信息（以下不包含任何您的个人信息，仅用来改进我们的程序）：\r\n" + new string('错', 64512) + "\n", mail);

            screen.Tap("app@publisher.example");
            // The second mail has an empty body, so the log is attached only once.
            Assert.EndsWith("[e-mail] Body: \n", Phone.Output.ToString());

            screen.Tap("评价");
            Assert.EndsWith("[marketplace] review this application\n", Phone.Output.ToString());
            screen.Tap("更多产品");
            Assert.EndsWith("[marketplace] search Applications: Norlezo\n", Phone.Output.ToString());
            screen.Close();
        }
    }
}
