/*
 * Checks the display rules of StockDataViewModel on a stock with fixed prices: the suspended text,
 * signed change and percentage, red for a rise, green for a fall and the system foreground colour
 * for no change, the ±10% limits, volume in hands and turnover in 万, and that change notifications
 * cover the derived properties.
 */
using System.Collections.Generic;
using Xunit;

namespace hsStock.Tests
{
    public class StockRulesTests
    {
        [Fact]
        public void QuoteFiguresFollowTheRulesOfTheExchange()
        {
            // The no-change colour comes from this static value, so it is set before any colour is
            // read.
            StockDataViewModel.SystemForegroundColor = "#FFFFFFFF";
            var stock = new StockDataViewModel { Id = "sz000776", Name = "广发证券", YesterdayClose = "15.00", Current = "0.000" };
            // A current price of 0.000 displays as suspended instead of a change.
            Assert.Equal("停牌", stock.DisplayedPriceChangePercentage);

            stock.Current = "14.25";
            // 14.25 − 15.00 = −0.75, and −0.75 / 15.00 × 100 = −5.00%.
            Assert.Equal("14.25 -0.75 -5.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("Green", stock.DisplayedPriceChangePercentageColor);
            stock.Current = "15.3";
            Assert.Equal("15.30 +0.30 +2.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("Red", stock.DisplayedPriceChangePercentageColor);
            stock.Current = "15.00";
            Assert.Equal("15.00 0.00 0.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("#FFFFFFFF", stock.DisplayedPriceChangePercentageColor);

            // 15.00 × 1.1 = 16.50 and 15.00 × 0.9 = 13.50.
            Assert.Equal("16.50", stock.Up10);
            Assert.Equal("13.50", stock.Down10);
            stock.TransitionNum = "86567";
            stock.TransitionMoney = "1281232";
            // 86567 shares / 100 = 865.67 shows rounded as 866手, and 1281232 / 10000 = 128.1232
            // shows as 128.12万.
            Assert.Equal("866手", stock.DisplayedTransitionNum);
            Assert.Equal("128.12万", stock.DisplayedTransitionMoney);
            Assert.Equal("广发证券(深圳: 000776)", stock.Detail_DiplayedNameAndId);

            // a page bound to a stock whose first quote comes later reads again what each change names
            var bound = new StockDataViewModel { Id = "sh600000", Name = "浦发银行" };
            var shown = new Dictionary<string, object>();
            // Reads each named property when it is announced, as a binding would; because
            // yesterday's close comes after the open, the limits and open colour are only right if
            // that later change announces them too.
            bound.PropertyChanged += (sender, e) => shown[e.PropertyName] = typeof(StockDataViewModel).GetProperty(e.PropertyName).GetValue(bound);
            bound.TodayOpen = "10.20";
            bound.YesterdayClose = "10.00";
            bound.Current = "10.10";
            bound.TodayHigh = "10.30";
            bound.TodayLow = "9.80";
            Assert.Equal("11.00", shown["Up10"]);
            Assert.Equal("9.00", shown["Down10"]);
            Assert.Equal("Red", shown["TodayOpenColor"]);
            Assert.Equal("Red", shown["TodayHighColor"]);
            Assert.Equal("Green", shown["TodayLowColor"]);
        }
    }
}
