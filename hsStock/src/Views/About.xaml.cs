/*
 * Shows the app name and fixed texts, and offers three actions: a feedback email, a store review
 * and a store search for applications. The email action moves the local error log into the message
 * body.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Resources;
using Microsoft.Phone.Tasks;

using GaltaDor;
using hsStock;

namespace hsStock.Views
{
    public partial class About : PhoneApplicationPage
    {
        
        App app = Application.Current as App;
        private string email = "app@publisher.example";

        public About()
        {
            InitializeComponent();
            
            
            ApplicationTitle.Text = app.ApplicationName;
            versionTextBlock.Text = "版本: 1.0";
            emailButton.Content = email;
            descriptionTextBlock.Text = "本软件帮助您随时掌握最新的中国沪深股市行情，您可以定制您想关注的股票。恭喜发财！感谢您使用本软件，欢迎提供宝贵意见和建议！";
            copyrightTextBlock.Text = "声明：股票行情数据来自新浪财经，存在一定延时。股市有风险，入市请谨慎。";
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            var task = new EmailComposeTask();
            task.To = email;
            task.Subject = "反馈：Windows Phone沪深股市";
            // The log is deleted as it is read, so it is not offered again even if the email is
            // never sent.
            string errorLog = ErrorLogger.PullLogAndDeleteLogFile();
            if (!string.IsNullOrEmpty(errorLog))
            {
                // A long log keeps only its first 64512 characters; a missing or empty log leaves
                // the body blank.
                if (errorLog.Length > 64512)
                {
                    errorLog = errorLog.Substring(0, 64512);
                }
                task.Body = "\r\n\r\n程序错误信息（以下不包含任何您的个人信息，仅用来改进我们的程序）：\r\n" + errorLog;
            }
            task.Show();
        }

        private void feedbackButton_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceReviewTask task = new MarketplaceReviewTask();
            task.Show();
        }

        private void moreProductButton_Click(object sender, RoutedEventArgs e)
        {
            MarketplaceSearchTask task = new MarketplaceSearchTask();
            task.ContentType = MarketplaceContentType.Applications;
            task.SearchTerms = "Norlezo";
            task.Show();
        }
    }
}
