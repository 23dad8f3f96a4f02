/*
 * Holds the watched stocks as StockDataViewModel items and keeps them in IsolatedStorageSettings
 * under one key as an array of "id,name" strings; LoadData appends to Items without clearing it,
 * and SaveData writes whatever Items holds.
 */
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;

namespace hsStock
{
    public class MainViewModel
    {
        private const string StockListKey = "StockList";

        /// <summary>
        /// 关注的股票, 每项为 "代码,名称", eg: "sh000001,上证指数"
        /// </summary>
        private static readonly string[] DefaultStocks = { "sh000001,上证指数", "sz399001,深证成指" };

        public MainViewModel()
        {
            this.Items = new ObservableCollection<StockDataViewModel>();
        }

        public ObservableCollection<StockDataViewModel> Items { get; private set; }

        public void AddStock(string id, string name)
        {
            this.Items.Add(new StockDataViewModel() { Id = id, Name = name });
        }

        /// <summary>
        /// 读取上次保存的股票列表, 第一次运行时为默认列表
        /// </summary>
        public void LoadData()
        {
            string[] stocks;
            // An empty saved array counts as none, so removing every stock brings the defaults
            // back on the next start.
            if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue<string[]>(StockListKey, out stocks) || stocks.Length == 0)
            {
                stocks = DefaultStocks;
            }
            foreach (string stock in stocks)
            {
                string[] idAndName = stock.Split(',');
                // Only the first two comma parts are used; an entry without a comma throws
                // IndexOutOfRangeException here.
                AddStock(idAndName[0], idAndName[1]);
            }
        }

        public void SaveData()
        {
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings[StockListKey] = this.Items.Select(stock => stock.Id + "," + stock.Name).ToArray();
            settings.Save();
        }
    }
}
