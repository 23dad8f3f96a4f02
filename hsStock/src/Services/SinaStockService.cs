/*
 * Fetches live quotes for a list of stocks over HTTP, writes them into the matching view models,
 * and builds chart image addresses for a stock. One shared instance serves every caller. The
 * request address lists the stock ids in collection order, the response is read asynchronously and
 * decoded as GB2312, and the text is parsed record by record in that same order. Parsed values are
 * applied on the UI thread through the dispatcher. StockUpdatedEvent is raised from the response
 * callback after parsing, and StockFailedEvent is raised when starting, reading or parsing throws;
 * both pass null event args.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using GB2312;
using System.IO;
using System.Text;

namespace hsStock
{
    /// <summary>
    /// 访问Sina服务器
    /// </summary>
    public class SinaStockService
    {
        public static SinaStockService Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Created when the class is first used; all callers share it and its events.
        /// </summary>
        private static SinaStockService instance = new SinaStockService();

        public void UpdateStockData(Collection<StockDataViewModel> stocks)
        {
            RequestStockData(stocks);
        }

        /// <summary>
        /// Wraps one stock in a new collection so it goes through the same batched request path.
        /// </summary>
        public void UpdateStockData(StockDataViewModel stock)
        {
            Collection<StockDataViewModel> stocks = new Collection<StockDataViewModel>();
            stocks.Add(stock);
            RequestStockData(stocks);
        }

        private readonly string baseImageUrl = "http://3g.sina.com.cn/3g/static/images/finance/stock/";
        private readonly string gifName = ".gif";

        public Uri GetStockImageUri_Refresh(string url)
        {
            // Drops any existing query string and appends the current tick count, so each call
            // yields a different address and the image is fetched again: "a.gif?123" becomes
            // "a.gif?<ticks>". A '?' at position 0 is not taken as a query start, so a second '?'
            // is appended.
            int index = url.IndexOf('?');
            if (index > 0)
                return new Uri(url.Substring(0, index+1) + System.DateTime.Now.Ticks.ToString());
            else
                return new Uri(url + '?' + System.DateTime.Now.Ticks.ToString());
        }

        public Uri GetStockImageUri_Min(StockDataViewModel stock)
        {
            // Every chart address is the base path, a folder for the chart type, the stock id and
            // ".gif", passed through GetStockImageUri_Refresh.
            return GetStockImageUri_Refresh(this.baseImageUrl + "daily2/big/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_5Min(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "5min/mid/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_15Min(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "15min/mid/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_30Min(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "30min/mid/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_Daily(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "k/daily2/big/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_Weekly(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "k/week2/big/" + stock.Id + this.gifName);
        }
        public Uri GetStockImageUri_Monthly(StockDataViewModel stock)
        {
            return GetStockImageUri_Refresh(this.baseImageUrl + "k/month2/big/" + stock.Id + this.gifName);
        }

        private string GetStockInfoUrl(Collection<StockDataViewModel> stocks)
        {
            string url = "http://hq.sinajs.cn/list=";
            // The capacity assumes eight-character ids plus a comma each. It is only a starting
            // size, so longer ids still fit.
            StringBuilder sb = new StringBuilder(url.Length + stocks.Count * ("shxxxxxx".Length + 1));
            sb.Append(url);
            foreach (StockDataViewModel stock in stocks)
            {
                sb.Append(stock.Id + ",");
            }
            // Cuts off the trailing comma: ids sh000001 and sz399001 give the base followed by
            // "sh000001,sz399001".
            return sb.ToString(0, sb.Length - 1);
        }

        /// <summary>
        /// Carries the stocks and the request through the BeginGetResponse state argument, so the
        /// callback can finish the request and knows which view models to fill.
        /// </summary>
        class StockRequestData
        {
            public Collection<StockDataViewModel> Stocks;
            public WebRequest WebRequest;
        }

        private void RequestStockData(Collection<StockDataViewModel> stocks)
        {
            string url = GetStockInfoUrl(stocks);
            try
            {
                WebRequest webRequest = WebRequest.Create(url);
                // Returns immediately, and the response is handled in ResponseCallback. Only
                // failures while creating or starting the request are caught here.
                webRequest.BeginGetResponse(ResponseCallback, new StockRequestData() { Stocks = stocks, WebRequest = webRequest });
            }
            catch (System.Exception)
            {
                FireStockFailedEvent();
            }
        }

        private void ResponseCallback(IAsyncResult result)
        {
            // Runs off the UI thread when the response arrives, which is why the parsed values are
            // later applied through the dispatcher.
            StockRequestData data = result.AsyncState as StockRequestData;

            string downloadedString = null;
            try
            {
                WebResponse webResponse = data.WebRequest.EndGetResponse(result);
                using (Stream stream = webResponse.GetResponseStream())
                {
                    // Sizes the buffer from stream.Length and reads the body in one call, then
                    // decodes the bytes with the GB2312 encoding.
                    byte[] bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, (int)stream.Length);

                    Encoding gb2312 = new Gb2312Encoding();
                    downloadedString = gb2312.GetString(bytes, 0, bytes.Length);
                }

                // Parsing runs inside the same try, so an exception while parsing raises
                // StockFailedEvent instead of StockUpdatedEvent.
                ParseAndUpdateStocks(downloadedString, data.Stocks);
            }
            catch (System.Exception)
            {
                FireStockFailedEvent();
            }
        }

        private void ParseAndUpdateStocks(string downloadedString, Collection<StockDataViewModel> collection)
        {
            // index is shared across iterations and moved past each parsed record, so records must
            // appear in the same order as the stocks. The first record that fails stops the loop.
            // StockUpdatedEvent is still raised, and the remaining stocks keep their old values.
            int index = 0;
            foreach (StockDataViewModel stock in collection)
            {
                if (!ParseAndUpdateStock(downloadedString, ref index, stock))
                {
                    break;
                }
            }

            FireStockUpdatedEvent();
        }

        private bool ParseAndUpdateStock(string downloadedString, ref int index, StockDataViewModel stock)
        {
            // Parses one record starting at index. The id lies between the last '_' before '=' and
            // the '=', and the comma-separated fields sit inside double quotes in a fixed order.
            // Returns false without touching the stock when a delimiter is missing or the id
            // differs from stock.Id. On success it moves index past the record's closing quote.
            int startIndex = index;
            int nextIndex = downloadedString.IndexOf('=', startIndex);
            if (nextIndex < 0)
                return false;
            // The '_' must lie at or after index, or it belongs to an earlier record and this one
            // is rejected. Example: text ending "_sh000001=" yields the id "sh000001".
            startIndex = downloadedString.LastIndexOf('_', nextIndex);
            if (startIndex < index)
                return false;
            string stockId = downloadedString.Substring(startIndex + 1, nextIndex - startIndex - 1);

            if (stock.Id != stockId)
                return false;

            // Finds the opening quote after '='; the name runs from there to the first comma.
            startIndex = downloadedString.IndexOf('"', nextIndex);
            if (startIndex < 0)
                return false;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockName = downloadedString.Substring(startIndex + 1, nextIndex - startIndex - 1);

            // Each following field runs from just after the previous comma to the next one, in
            // this order: open, previous close, current, high, low, ask, bid, share count and
            // amount.
            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTodayOpen = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockYesterdayClose = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockCurrent = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTodayHigh = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTodayLow = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockAsk = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockBid = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTransitionNum = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTransitionMoney = downloadedString.Substring(startIndex, nextIndex - startIndex);

            // Skips twenty more comma-separated fields after the amount without reading them.
            // After the loop, nextIndex is the comma just before the date.
            for (int i = 0; i < 20; ++i)
            {
                nextIndex = downloadedString.IndexOf(',', nextIndex + 1);
                if (nextIndex < 0)
                    return false;
            }

            startIndex = nextIndex + 1;
            nextIndex = downloadedString.IndexOf(',', startIndex);
            if (nextIndex < 0)
                return false;
            string stockDate = downloadedString.Substring(startIndex, nextIndex - startIndex);

            startIndex = nextIndex + 1;
            // Everything from after the date's comma up to the closing quote becomes the time.
            nextIndex = downloadedString.IndexOf('"', startIndex);
            if (nextIndex < 0)
                return false;
            string stockTime = downloadedString.Substring(startIndex, nextIndex - startIndex);

            // The assignments are queued to the UI thread because each setter raises
            // PropertyChanged for bound views. Parsing has already finished, so the closure
            // captures only local strings.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                stock.Name = stockName;
                stock.TodayOpen = stockTodayOpen;
                stock.YesterdayClose = stockYesterdayClose;
                stock.Current = stockCurrent;
                stock.TodayHigh = stockTodayHigh;
                stock.TodayLow = stockTodayLow;
                stock.Ask = stockAsk;
                stock.Bid = stockBid;
                stock.TransitionNum = stockTransitionNum;
                stock.TransitionMoney = stockTransitionMoney;
                stock.Date = stockDate;
                stock.Time = stockTime;
            });

            // The next record's search starts after this record's closing quote.
            index = nextIndex + 1;

            return true;
        }

        public event EventHandler StockFailedEvent;
        private void FireStockFailedEvent()
        {
            // Handlers run on whichever thread hit the failure: the caller's thread or the
            // response thread.
            if (null != StockFailedEvent)
            {
                StockFailedEvent(this, null);
            }
        }

        public event EventHandler StockUpdatedEvent;
        private void FireStockUpdatedEvent()
        {
            // Raised from the response thread, so handlers must move to the UI thread themselves.
            if (null != StockUpdatedEvent)
            {
                StockUpdatedEvent(this, null);
            }
        }
    }
}
