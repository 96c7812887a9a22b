using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Web;
using System.Windows;
using ArcGIS.Common;
using CADFramework;
using Newtonsoft.Json;

namespace ArcGIS.Forms
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// OAuth sign-in with a code challenge: the browser shows the sign-in page, the user pastes
    /// the authorization code it answers with, and the code is exchanged for the token pair.
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// The client the token refresh also names.
        /// </summary>
        private readonly string m_szVerifier;
        private readonly Uri m_loginUri;

        public Login()
        {
            InitializeComponent();
            NetHelper.GenerateCodeChallenge(out m_szVerifier, out string szCodeChallenge);
            // The page follows the host's colour theme: COLORTHEME 0 is dark.
            m_loginUri = NetHelper.RequestDict[NetHelper.RequestType.kLogin].Invoke(ArcGISCommand.ClientId, szCodeChallenge,
                ArcGISCommand.LocalCultureName, Convert.ToInt32(Cad.SysVar["COLORTHEME"]) == 0 ? "dark" : "light");
        }

        private void Btn_openPage_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo(m_loginUri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// On success the token pair is stored with its request time, which the refresh window is
        /// counted from, and the settings are saved.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            NetHelper.HttpRequestParameters httpParas = new NetHelper.HttpRequestParameters(null, NetHelper.HttpRequestMethod.GET);
            httpParas.Uri = NetHelper.RequestDict[NetHelper.RequestType.kRequestToken].Invoke(ArcGISCommand.ClientId, HttpUtility.UrlEncode(txt_authCode.Text.Trim()), m_szVerifier);
            NetHelper.WebRequestInvoke(httpParas, out NetHelper.HttpResponseResult httpResult);
            NetHelper.AuthorizeSuccessed authorizeInfo = httpResult.StatusCode == HttpStatusCode.OK ? JsonConvert.DeserializeObject<NetHelper.AuthorizeSuccessed>(httpResult.Body) : null;
            if (string.IsNullOrEmpty(authorizeInfo?.AccessToken))
            {
                MessageBox.Show(this, RxEntryPoint<ArcGISLocalSetting>.L("Sign in failed!"), Title);
                return;
            }
            authorizeInfo.RequestTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
            RxEntryPoint<ArcGISLocalSetting>.localSetting.AuthorizeInfo = authorizeInfo;
            RxEntryPoint<ArcGISLocalSetting>.localSetting.SaveToXml();
            DialogResult = true;
        }
    }
}
