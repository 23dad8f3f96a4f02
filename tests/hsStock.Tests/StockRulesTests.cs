using Xunit;

namespace hsStock.Tests
{
    public class StockRulesTests
    {
        [Fact]
        public void QuoteFiguresFollowTheRulesOfTheExchange()
        {
            StockDataViewModel.SystemForegroundColor = "#FFFFFFFF";
            var stock = new StockDataViewModel { Id = "sz000776", Name = "广发证券", YesterdayClose = "15.00", Current = "0.000" };
            Assert.Equal("停牌", stock.DisplayedPriceChangePercentage);

            stock.Current = "14.25";
            Assert.Equal("14.25 -0.75 -5.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("Green", stock.DisplayedPriceChangePercentageColor);
            stock.Current = "15.3";
            Assert.Equal("15.30 +0.30 +2.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("Red", stock.DisplayedPriceChangePercentageColor);
            stock.Current = "15.00";
            Assert.Equal("15.00 0.00 0.00%", stock.DisplayedPriceChangePercentage);
            Assert.Equal("#FFFFFFFF", stock.DisplayedPriceChangePercentageColor);

            Assert.Equal("16.50", stock.Up10);
            Assert.Equal("13.50", stock.Down10);
            stock.TransitionNum = "86567";
            stock.TransitionMoney = "1281232";
            Assert.Equal("866手", stock.DisplayedTransitionNum);
            Assert.Equal("128.12万", stock.DisplayedTransitionMoney);
            Assert.Equal("广发证券(深圳: 000776)", stock.Detail_DiplayedNameAndId);
        }
    }
}
