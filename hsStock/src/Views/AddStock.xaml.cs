/*
 * Searches stocks by keyword and lets the user add results to the watch list. QueryStock sends an
 * HTTP GET to a search page. ResponseCallback reads the reply off the UI thread and passes it to
 * ParseStockQueryResults, then posts either the result list or the empty-result text back through
 * the dispatcher. The parser scrapes either a list page or, when the request was redirected, a
 * single stock page. Adding strips a bracketed suffix from the name and passes the id and name to
 * the app's view model.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.ComponentModel;

using GaltaDor;
using System.Windows.Threading;

namespace hsStock.Views
{
    public partial class AddStock : PhoneApplicationPageWithAdControl
    {
        App app = Application.Current as App;

        public AddStock()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(AddStock_Loaded);
            // Both result views stay hidden until the first reply decides which one to show.
            ResultTextBlock.Visibility = Visibility.Collapsed;
            ResultListBox.Visibility = Visibility.Collapsed;
        }

        void AddStock_Loaded(object sender, RoutedEventArgs e)
        {
            QueryTextBox.Focus();
        }

        private void QueryTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                QueryStock();
            }
        }

        private void ButtonQuery_Click(object sender, RoutedEventArgs e)
        {
            QueryStock();
        }

        private void QueryStock()
        {
            string keyWord = QueryTextBox.Text;
            if (string.IsNullOrEmpty(keyWord))
            {
                return;
            }
            //http://stock1.sina.cn/prog/wapsite/stock/v2/search.php?keyword=%e5%b9%bf%e5%8f%91
            string searchUrl = "http://stock1.sina.cn/prog/wapsite/stock/v2/search.php?keyword=" + Uri.EscapeDataString(keyWord);
            // The keyword was escaped with Uri.EscapeDataString, so spaces and non-ASCII text are
            // sent percent-encoded as UTF-8. ResponseCallback clears the progress bar later; if
            // creating or starting the request throws, it is cleared here instead.
            try
            {
                ProgressBar.IsIndeterminate = true;
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(searchUrl);
                request.BeginGetResponse(ResponseCallback, request);
            }
            catch (Exception)
            {
                ProgressBar.IsIndeterminate = false;
            }
        }

        private void ResponseCallback(IAsyncResult result)
        {
            string responseString = null;
            try
            {
                // Runs on a background thread, so every UI change below goes through
                // Deployment.Current.Dispatcher.
                HttpWebRequest request = (HttpWebRequest)result.AsyncState;
                WebResponse response = request.EndGetResponse(result);
                ObservableCollection<StockQueryResult> results = null;
                using (Stream stream = response.GetResponseStream())
                {
                    // The buffer is sized from stream.Length and filled by a single Read, then
                    // decoded as UTF-8.
                    byte[] buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, (int)stream.Length);
                    responseString = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                }

                // Passing both URLs lets the parser tell a plain result page from a redirect to
                // one stock's page.
                results = ParseStockQueryResults(responseString, request.RequestUri.ToString(), response.ResponseUri.ToString());
                if (results.Count == 0)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ResultTextBlock.Visibility = Visibility.Visible;
                        ResultListBox.Visibility = Visibility.Collapsed;
                        QueryTextBox.Focus();
                    });
                    
                }
                else
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ResultTextBlock.Visibility = Visibility.Collapsed;
                        ResultListBox.Visibility = Visibility.Visible;
                        ResultListBox.Focus();
                        ResultListBox.ItemsSource = results;
                    });
                    
                }

            }
            catch (Exception)
            {
            }
            // This is queued after any result update, including when an exception was swallowed,
            // so the progress bar stops whether or not parsing succeeded.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                ProgressBar.IsIndeterminate = false;
            });
        }

        private ObservableCollection<StockQueryResult> ParseStockQueryResults(string s, string requestUrl, string responseUrl)
        {
            ObservableCollection<StockQueryResult> stockQueryResults = new ObservableCollection<StockQueryResult>();
            // Matching URLs mean a list page. Each pass finds the next "?code=" and takes the id
            // up to the closing quote. It takes the name from between the following '>' and '<',
            // then goes on from the end of that name. For the sample link this gives StockId
            // sh601083 with its anchor text as the name. The loop stops at the first missing
            // marker or at an id not starting with 's'.
            if (requestUrl == responseUrl)
            {
                int startIndex = 0;
                int endIndex = 0;
                while (true)
                {
                    startIndex = s.IndexOf("?code=", endIndex); // <a href="/prog/wapsite/stock/item.php?code=sh601083">白杨</a>
                    if (startIndex < 0)
                    {
                        break;
                    }
                    startIndex = startIndex + "?code=".Length;
                    endIndex = s.IndexOf('"', startIndex);
                    if (endIndex < 0)
                    {
                        break;
                    }
                    string stockId = s.Substring(startIndex, (endIndex - startIndex));
                    if (string.IsNullOrEmpty(stockId) || stockId[0] != 's')
                    {
                        break;
                    }
                    startIndex = s.IndexOf(">", endIndex);
                    if (startIndex < 0)
                    {
                        break;
                    }
                    endIndex = s.IndexOf("<", startIndex + 1);
                    if (endIndex < 0)
                    {
                        break;
                    }
                    string displayName = s.Substring(startIndex + 1, (endIndex - startIndex - 1));

                    stockQueryResults.Add(new StockQueryResult { StockId = stockId, StockDisplayName = displayName });
                }
            }
            else
            {
                // Different URLs mean the search redirected to one stock's page, so the id is
                // whatever follows "code=" in the response URL. For example, ...?code=sz000001
                // gives sz000001, kept only if its last 6 characters parse as an integer.
                int startIndex = responseUrl.IndexOf("code=");
                if (startIndex > 0)
                {
                    startIndex += "code=".Length;
                    string stockId = responseUrl.Substring(startIndex);
                    int temIndex;
                    if (stockId.Length >= 6 && int.TryParse(stockId.Substring(stockId.Length - 6), out temIndex))
                    {
                        // The name runs from the first title attribute's text up to the next '-'
                        // found after it, or up to its closing quote when no '-' follows. For
                        // example, title="Name-Site" gives Name.
                        startIndex = s.IndexOf("title=\"");
                        if (startIndex > 0)
                        {
                            startIndex += "title=\"".Length;
                            int endIndex = s.IndexOf('-', startIndex);
                            if (endIndex < 0)
                            {
                                endIndex = s.IndexOf('"', startIndex);
                            }
                            string displayName = s.Substring(startIndex, endIndex - startIndex);
                            stockQueryResults.Add(new StockQueryResult { StockId = stockId, StockDisplayName = displayName });
                        }
                    }
                }
            }
            return stockQueryResults;
        }

        private void ButtonAddStock_Click(object sender, RoutedEventArgs e)
        {
            Button buttonSender = sender as Button;
            StockQueryResult stockQueryResult = buttonSender.Tag as StockQueryResult;
            string displayName = stockQueryResult.StockDisplayName;
            // Cuts the name at the first ASCII or full-width opening parenthesis, so "Name(A)"
            // becomes "Name". A name that starts with a parenthesis is kept whole.
            if (displayName.IndexOf('(') > 0)
            {
                displayName = displayName.Substring(0, displayName.IndexOf('('));
            }
            else if (displayName.IndexOf('（') > 0)
            {
                displayName = displayName.Substring(0, displayName.IndexOf('（'));
            }
            app.ViewModel.AddStock(stockQueryResult.StockId, displayName);
            // Disabling the button blocks a second tap on the same result.
            buttonSender.Content = "已添加";
            buttonSender.IsEnabled = false;
        }

        /// <summary>
        /// Row model for ResultListBox: only StockDisplayName raises PropertyChanged, while StockId
        /// is a plain field with no notification.
        /// </summary>
        public class StockQueryResult : INotifyPropertyChanged
        {
            public string StockId;
            private string stockDisplayName;
            public string StockDisplayName
            {
                get
                {
                    return stockDisplayName;
                }
                set
                {
                    if (value != this.stockDisplayName)
                    {
                        this.stockDisplayName = value;
                        this.NotifyPropertyChanged("StockDisplayName");
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void NotifyPropertyChanged(string propertyName)
            {
                if (null != PropertyChanged)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }
    }
}
