/*
 * Holds one stock quote as strings for data binding and derives display text and colors from them.
 * The quote service fills the raw fields. Each setter raises PropertyChanged for itself and for
 * the computed properties that read it, so bound views re-read values such as the change text or
 * the ten-percent limits. Computed getters parse the strings with double.Parse and fall back to a
 * neutral value ("0.00", "0手", "0万" or SystemForegroundColor) when parsing fails. Red marks a rise
 * against yesterday's close and green a fall. The change and percentage texts are cached in
 * private properties, and only reading DisplayedPriceChangePercentage computes them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;

namespace hsStock
{
    public class StockDataViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Color name returned when a price is unchanged, unparsable or has no change computed yet.
        /// It is a static shared by every instance and is only read in this class, so it stays null
        /// until assigned from outside.
        /// </summary>
        public static string SystemForegroundColor;

        private readonly string GreenColorString = "Green";
        private readonly string RedColorString = "Red";

        private string id;
        /// <summary>
        /// 股票代码，eg: sh000001
        /// </summary>
        public string Id
        {
            get { return id; }
            set
            {
                // Notifies only on a real change; Detail_DiplayedNameAndId is notified too because
                // its getter reads the id.
                if (value != id)
                {
                    id = value;
                    NotifyPropertyChanged("Id");
                    NotifyPropertyChanged("Detail_DiplayedNameAndId");
                }
            }
        }

        private string name;
        /// <summary>
        /// 股票名称，eg: 上证指数
        /// </summary>
        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;
                    NotifyPropertyChanged("Name");
                    NotifyPropertyChanged("Detail_DiplayedNameAndId");
                }
            }
        }

        /// <summary>
        /// 股票的显示用名称和股票代码，eg: 上证指数(股票: 000001)
        /// </summary>
        public string Detail_DiplayedNameAndId
        {
            get
            {
                // Splits the two-letter exchange prefix from the code: "sh000001" with name N
                // gives "N(上海: 000001)", "sz" maps to 深圳, and any other id is shown whole in
                // parentheses. The getter reads id directly, so Id must be set before it is bound.
                if (id.StartsWith("sh"))
                    return Name + "(上海: " + id.Substring(2) + ")";
                else if (id.StartsWith("sz"))
                    return Name + "(深圳: " + id.Substring(2) + ")";
                else
                    return Name + "(" + id + ")";
            }
        }

        private string todayOpen;
        /// <summary>
        /// 今日开盘价，eg: 2256.75
        /// </summary>
        public string TodayOpen
        {
            get { return todayOpen; }
            set
            {
                if (value != todayOpen)
                {
                    todayOpen = value;
                    NotifyPropertyChanged("TodayOpen");
                }
            }
        }
        /// <summary>
        /// Red when the open is above yesterday's close, green below, otherwise the system color.
        /// </summary>
        public string TodayOpenColor
        {
            get
            {
                return CalcPriceColorWithYesterdayPrice(TodayOpen);
            }
        }

        private string yesterdayClose;
        /// <summary>
        /// 昨日收盘价，eg: 2176.72
        /// </summary>
        public string YesterdayClose
        {
            get { return yesterdayClose; }
            set
            {
                if (value != yesterdayClose)
                {
                    // The three limit and color properties are computed against this value, so
                    // they are notified here as well.
                    yesterdayClose = value;
                    NotifyPropertyChanged("YesterdayClose");
                    NotifyPropertyChanged("Up10");
                    NotifyPropertyChanged("Down10");
                    NotifyPropertyChanged("TodayOpenColor");
                    NotifyPropertyChanged("TodayHighColor");
                    NotifyPropertyChanged("TodayLowColor");
                }
            }
        }

        private string current;
        /// <summary>
        /// 当前价格，eg: 2193.09
        /// </summary>
        public string Current
        {
            get { return current; }
            set
            {
                if (value != current)
                {
                    current = value;

                    // 感觉在这么多地方格式化字符串有点影响性能，但好象没找到一个地方性能最优
                    try
                    {
                        // The setter stores the incoming text first, then replaces it with a
                        // two-decimal form when it parses, so "2193.1" becomes "2193.10".
                        // Unparsable text is kept as given. The equality test above compares the
                        // raw value, so sending "2193.1" again still counts as a change.
                        double n = double.Parse(current);
                        current = String.Format("{0:0.00}", n);
                    }
                    catch
                    {
                    }

                    // Both display properties derived from the current price are refreshed with
                    // it.
                    NotifyPropertyChanged("Current");
                    NotifyPropertyChanged("DisplayedPriceChangePercentage");
                    NotifyPropertyChanged("DisplayedPriceChangePercentageColor");
                }
            }
        }

        /// <summary>
        /// 显示的涨跌幅及百分比, eg: 地产金融 4.204 -0.96%
        /// </summary>
        public string DisplayedPriceChangePercentage
        {
            get
            {
                // Returns null until the first quote arrives. A price of zero, or one that fails
                // to parse, shows "停牌" instead of numbers.
                if (Current == null)
                    return null;

                double current = 0;
                try
                {
                    current = double.Parse(Current);
                }
                catch
                {
                    current = 0;
                }
                if (current == 0)
                    return "停牌";

                // Recomputes Change and Percentage as a side effect, and the color property reads
                // those cached values, so the color reflects the last time this getter ran.
                // Example: current 2193.09 with yesterday 2176.72 gives "2193.09 +16.37 +0.75%".
                CalcChangePercentage();
                return Current + " " + Change + " " + Percentage;
            }
        }

        public string DisplayedPriceChangePercentageColor
        {
            get
            {
                // Reads the cached Change text: a leading '-' means a fall (green) and '+' a rise
                // (red). "0.00", or a change not yet computed, gives the system color.
                if (string.IsNullOrEmpty(Change))
                    return SystemForegroundColor;

                if (Change[0] == '-')
                    return GreenColorString;
                else if (Change[0] == '+')
                    return RedColorString;
                else
                    return SystemForegroundColor;
            }
        }

        public void CalcChangePercentage()
        {
            // Derives change = current − yesterday and percent = change × 100 / yesterday, and any
            // parse failure zeroes both. Example: 2193.09 and 2176.72 give 16.37 and about 0.752,
            // written "+16.37" and "+0.75%".
            double percentage_double = 0;
            double change_double = 0;
            try
            {
                double current = double.Parse(Current);
                double yesterday = double.Parse(YesterdayClose);
                change_double = current - yesterday;
                percentage_double = change_double * 100 / yesterday;
            }
            catch
            {
                change_double = 0;
                percentage_double = 0;
            }

            // Positive values get an explicit '+' because the format only writes '-' for
            // negatives, and exact zero is written as fixed text. The percentage branches below
            // follow the sign of the change, not of the percentage.
            if (change_double > 0)
                Change = String.Format("+{0:0.00}", change_double);
            else if (change_double < 0)
                Change = String.Format("{0:0.00}", change_double);
            else
                Change = "0.00";

            if (change_double > 0)
                Percentage = String.Format("+{0:0.00}%", percentage_double);
            else if (change_double < 0)
                Percentage = String.Format("{0:0.00}%", percentage_double);
            else
                Percentage = "0.00%";
        }

        /// <summary>
        /// Cached results of CalcChangePercentage; null until it first runs.
        /// </summary>
        private string Change { get; set; }

        private string Percentage { get; set; }

        private string todayHigh;
        /// <summary>
        /// 今日最高价，eg: 2261.99
        /// </summary>
        public string TodayHigh
        {
            get { return todayHigh; }
            set
            {
                // This setter has no equality check, so every assignment raises both
                // notifications.
                todayHigh = value;
                NotifyPropertyChanged("TodayHigh");
                NotifyPropertyChanged("TodayHighColor");
            }
        }

        public string TodayHighColor
        {
            get
            {
                return CalcPriceColorWithYesterdayPrice(TodayHigh);
            }
        }

        /// <summary>
        /// Compares a price with YesterdayClose: above gives RedColorString, below gives
        /// GreenColorString, and equal prices or any parse failure (a null price or close included)
        /// give the system color. Example: a high of 2261.99 against a close of 2176.72 is red.
        /// </summary>
        private string CalcPriceColorWithYesterdayPrice(string price)
        {
            double priceDouble = 0;
            try
            {
                double priceDoubleCurrent = double.Parse(price);
                double priceDoubleYesterday = double.Parse(YesterdayClose);
                priceDouble = priceDoubleCurrent - priceDoubleYesterday;
            }
            catch
            {
                priceDouble = 0;
            }

            if (priceDouble > 0)
                return RedColorString;
            else if (priceDouble < 0)
                return GreenColorString;
            else
                return SystemForegroundColor;
        }


        private string todayLow;
        /// <summary>
        /// 今日最低价，eg: 2192.30
        /// </summary>
        public string TodayLow
        {
            get { return todayLow; }
            set
            {
                if (value != todayLow)
                {
                    todayLow = value;
                    NotifyPropertyChanged("TodayLow");
                    NotifyPropertyChanged("TodayLowColor");
                }
            }
        }
        public string TodayLowColor
        {
            get
            {
                return CalcPriceColorWithYesterdayPrice(TodayLow);
            }
        }

        public string Up10
        {
            get
            {
                try
                {
                    // Yesterday's close raised by ten percent, to two decimals: 2176.72 gives
                    // "2394.39", and an unparsable close gives "0.00".
                    double yesterday = double.Parse(YesterdayClose);
                    return String.Format("{0:0.00}", yesterday * 1.1);
                }
                catch
                {
                    return "0.00";
                }
            }
        }

        public string Down10
        {
            get
            {
                try
                {
                    // Yesterday's close lowered by ten percent: 2176.72 gives "1959.05".
                    double yesterday = double.Parse(YesterdayClose);
                    return String.Format("{0:0.00}", yesterday * 0.9);
                }
                catch
                {
                    return "0.00";
                }
            }
        }

        private string ask;
        /// <summary>
        /// 卖价，eg: 2193.09
        /// </summary>
        public string Ask
        {
            get { return ask; }
            set
            {
                if (value != ask)
                {
                    ask = value;
                    NotifyPropertyChanged("Ask");
                }
            }
        }

        private string bid;
        /// <summary>
        /// 买价，eg: 2193.09
        /// </summary>
        public string Bid
        {
            get { return bid; }
            set
            {
                if (value != bid)
                {
                    bid = value;
                    NotifyPropertyChanged("Bid");
                }
            }
        }

        private string transitionNum;
        /// <summary>
        /// 成交股数，eg: 86567
        /// </summary>
        public string TransitionNum
        {
            // The getter is private. Views bind to DisplayedTransitionNum instead, which the
            // setter notifies in place of this property.
            private get { return transitionNum; }
            set
            {
                if (value != transitionNum)
                {
                    transitionNum = value;
                    NotifyPropertyChanged("DisplayedTransitionNum");
                }
            }
        }
        /// <summary>
        /// 显示的成交手数，eg: 800手
        /// </summary>
        public string DisplayedTransitionNum
        {
            get
            {
                try
                {
                    // Converts shares to lots of 100 with no decimals: 86567 shares gives "866手",
                    // and unparsable text gives "0手".
                    double num = double.Parse(TransitionNum);
                    return String.Format("{0:0}手", num / 100);
                }
                catch
                {
                    return "0手";
                }
            }
        }

        private string transitionMoney;
        /// <summary>
        /// 成交金额，eg: 1281232
        /// </summary>
        public string TransitionMoney
        {
            get { return transitionMoney; }
            set
            {
                if (value != transitionMoney)
                {
                    transitionMoney = value;
                    NotifyPropertyChanged("DisplayedTransitionMoney");
                }
            }
        }
        /// <summary>
        /// 显示的成交金额，eg: 万
        /// </summary>
        public string DisplayedTransitionMoney
        {
            get
            {
                try
                {
                    // Scales the amount to units of ten thousand with two decimals: 1281232 gives
                    // "128.12万". A parse failure gives "0万", which has no decimals.
                    double money = double.Parse(TransitionMoney);
                    return String.Format("{0:0.00}万", money / 10000);
                }
                catch
                {
                    return "0万";
                }
            }
        }

        private string date;
        /// <summary>
        /// 日期，eg: 2011-09-20；然后买/卖五档信息中间省略若干项
        /// </summary>
        public string Date
        {
            get { return date; }
            set
            {
                if (value != date)
                {
                    date = value;
                    NotifyPropertyChanged("DisplayedDateTime");
                }
            }
        }

        private string time;
        /// <summary>
        /// 时间，eg: 15:03:03
        /// </summary>
        public string Time
        {
            get { return time; }
            set
            {
                if (value != time)
                {
                    time = value;
                    NotifyPropertyChanged("DisplayedDateTime");
                }
            }
        }

        public string DisplayedDateTime
        {
            // Built from Date and Time, both of which notify this property when they change. A
            // null part adds nothing to the text.
            get { return "(数据更新: 北京时间 " + Date + " " + Time + ")"; }
        }

        private Uri chartUrl;
        /// <summary>
        /// Address of the chart image. The detail page swaps it to change the chart type, or to
        /// reload the same chart with a new query string.
        /// </summary>
        public Uri ChartUrl
        {
            get
            {
                return chartUrl;
            }
            set
            {
                if (value != chartUrl)
                {
                    chartUrl = value;
                    NotifyPropertyChanged("ChartUrl");
                }
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// 属性有变化的提示
        /// 必须实现INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 产生属性有变化的提示
        /// 必须实现INotifyPropertyChanged
        /// </summary>
        /// <param name="propertyName">被变化的属性名称</param>
        private void NotifyPropertyChanged(String propertyName)
        {
            // Does nothing when there are no subscribers. The event fires on whichever thread runs
            // the setter, so the quote service makes its assignments through the UI dispatcher.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
