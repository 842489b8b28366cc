// 替身（stand-in）：Microsoft.Web.WebView2.WinForms 的最小替代，只含 src/ 调用的成员。
// 没有浏览器内核：控件只画出当前页面的地址。Windows 上的构建用真包 Microsoft.Web.WebView2。
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Imitates the WinForms WebView2 control: it creates its core at once, ignoring the
    /// environment, and paints only the current address.
    /// </summary>
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    /// <summary>网页控件的替身：EnsureCoreWebView2Async 之后有 CoreWebView2，画出它的当前地址。</summary>
    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.White);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, new Point(12, 12), Color.Black);
        }
    }
}
