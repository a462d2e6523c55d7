/*
 * Shows a news feed that only a club administrator may read. On load the saved nickname fills the
 * form, and if a password is stored for it the feed is fetched at once; otherwise the user signs
 * in with the button or Enter. Each fetch sends HTTP Basic credentials, parses a JSON document
 * with schema 1 into posts sorted newest first, and turns failures into status messages. A request
 * counter shared by every fetch and by Reset makes stale results be dropped, including those
 * finishing after the page unloads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obsidian.Properties;

namespace Obsidian.Pages
{
    public partial class DevBlog : Page
    {
        private static Uri FeedAddress => new Uri(LauncherUpdater.BaseUrl("project-news.json"));
        private static readonly CultureInfo Russian = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Maps a nickname to its stored password; a null or empty result means none is stored.
        /// </summary>
        private readonly Func<string, string> savedPassword;
        private readonly Func<Uri, int, string, System.Threading.Tasks.Task<byte[]>> download;
        /// <summary>
        /// A fetch applies its result only while this still equals the number it took when it
        /// started.
        /// </summary>
        private int requestId;

        public DevBlog() : this(ClubCredentials.Read, UpdateSecurity.DownloadSmall)
        {
        }

        internal DevBlog(Func<string, string> savedPassword, Func<Uri, int, string, System.Threading.Tasks.Task<byte[]>> download)
        {
            this.savedPassword = savedPassword;
            this.download = download;
            InitializeComponent();
            Loaded += OpenNews;
            // Leaving the page hides the feed and makes any fetch still running stale.
            Unloaded += (sender, args) => Reset();
        }

        private async void OpenNews(object sender, RoutedEventArgs e)
        {
            // A null stored nickname becomes empty, so savedPassword never receives null.
            var nickname = Settings.Default.username ?? "";
            Nickname.Text = nickname;
            var password = savedPassword(nickname);
            if (!string.IsNullOrEmpty(password))
                await LoadNews(nickname, password);
        }

        private void Reset()
        {
            // Bumping the counter makes an awaiting LoadNews drop its result and skip the UI
            // changes in its finally block.
            requestId++;
            SignInPanel.IsEnabled = true;
            SignInPanel.Visibility = Visibility.Visible;
            Password.Clear();
            Status.Text = "";
            Feed.ItemsSource = null;
            Feed.Visibility = Visibility.Collapsed;
            NewsScroll.ScrollToTop();
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            await ReadEnteredCredentials();
        }

        private async void Password_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter does nothing while a fetch runs, because the panel is disabled then.
            if (e.Key != Key.Return || !SignInPanel.IsEnabled)
                return;

            e.Handled = true;
            await ReadEnteredCredentials();
        }

        private System.Threading.Tasks.Task ReadEnteredCredentials()
        {
            var password = Password.Password;
            // The box is emptied before the fetch so the password does not stay in the control.
            Password.Clear();
            return LoadNews(Nickname.Text.Trim(), password);
        }

        private async System.Threading.Tasks.Task LoadNews(string nickname, string password)
        {
            // The nickname must be 3 to 16 ASCII letters, digits or underscores, and the password
            // 1 to 128 bytes in UTF-8; otherwise nothing is sent.
            if (!System.Text.RegularExpressions.Regex.IsMatch(nickname ?? "", @"\A[A-Za-z0-9_]{3,16}\z")
                || Encoding.UTF8.GetByteCount(password) < 1 || Encoding.UTF8.GetByteCount(password) > 128)
            {
                Status.Text = "Укажите ник администратора и пароль.";
                return;
            }

            // Taking a new number here makes any earlier fetch still running stale.
            var request = ++requestId;
            SignInPanel.IsEnabled = false;
            SignInPanel.Visibility = Visibility.Collapsed;
            Status.Text = "Загружаем новости…";
            try
            {
                // For nickname admin and password pw, the string admin:pw encodes to YWRtaW46cHc=.
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(nickname + ":" + password));
                // 1 << 18 is 262144, passed to the download together with the Authorization header
                // value.
                var posts = ParseNews(await download(FeedAddress, 1 << 18, "Basic " + credentials));
                // A Reset or a newer fetch during the await leaves this result unused.
                if (request != requestId) return;
                SignInPanel.Visibility = Visibility.Collapsed;
                Status.Text = posts.Length == 0 ? "В ленте пока нет записей." : "";
                Feed.ItemsSource = posts;
                Feed.Visibility = Visibility.Visible;
                NewsScroll.ScrollToTop();
            }
            catch (WebException ex)
            {
                if (request != requestId) return;
                // A WebException with no response, such as a failed connection, gives a null
                // status and the generic message.
                using (var response = ex.Response as HttpWebResponse)
                {
                    var status = response?.StatusCode;
                    if (status == HttpStatusCode.Forbidden)
                        Status.Text = "У этого аккаунта нет роли администратора клуба.";
                    else if (status == HttpStatusCode.Unauthorized)
                        Status.Text = "Проверьте ник и пароль администратора клуба.";
                    else
                        Status.Text = "Лента сейчас недоступна. Попробуйте ещё раз.";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is JsonException || ex is ArgumentException || ex is FormatException)
            {
                // Invalid UTF-8 raises DecoderFallbackException, an ArgumentException, and a
                // missing or malformed date raises ArgumentNullException or FormatException.
                // Malformed JSON, a wrong schema and an oversized reply raise InvalidDataException.
                if (request == requestId)
                    Status.Text = "Не удалось прочитать ленту. Попробуйте позже.";
            }
            finally
            {
                // The panel reappears only when no feed is shown, so after a failure the user can
                // try again.
                if (request == requestId)
                {
                    SignInPanel.IsEnabled = true;
                    SignInPanel.Visibility = Feed.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        private static NewsPost[] ParseNews(byte[] data)
        {
            var root = UpdateSecurity.JsonObject(new UTF8Encoding(false, true).GetString(data));
            // The schema must be the integer 1 and entries must be an array; a missing schema
            // reads as null and also fails.
            if ((int?)root["schema"] != 1 || !(root["entries"] is JArray posts))
                throw new InvalidDataException("Invalid news format");

            // Each entry needs a yyyy-MM-dd date; posts are sorted newest first, and the stable
            // sort keeps entries with equal dates in file order.
            return posts.Select(item => new NewsPost
            {
                Date = DateTime.ParseExact((string)item["date"], "yyyy-MM-dd", CultureInfo.InvariantCulture),
                Title = (string)item["title"],
                Body = (string)item["body"]
            }).OrderByDescending(post => post.Date).ToArray();
        }

        private sealed class NewsPost
        {
            public DateTime Date { get; set; }
            /// <summary>
            /// Day, full Russian month name and year, used for display.
            /// </summary>
            public string DateLabel { get { return Date.ToString("d MMMM yyyy", Russian); } }
            public string Title { get; set; }
            public string Body { get; set; }
        }
    }
}
