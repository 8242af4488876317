/*
 * Feeds HTTP Basic credentials from the shared GuardKeyHelper instance, asked anew each time a
 * header is built, so HasValue follows whatever login that helper returns.
 */
using Elbetix.SiriusCAD.Cloud.Client.Guardant;

namespace Elbetix.SiriusCAD.Cloud.Client
{
    public class GuardantAuthHeaderProvider : BasicAuthHeaderProvider
    {
        public GuardantAuthHeaderProvider()
        {
        }

        protected override string GetLogin()
        {
            return GuardKeyHelper.Instance.GetLogin();
        }

        protected override string GetPassword()
        {
            return GuardKeyHelper.Instance.GetPassword();
        }
    }
}
