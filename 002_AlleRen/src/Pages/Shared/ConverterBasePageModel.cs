/*
 * Common GET gate for converter pages. On a software converter outside an integration test, a page
 * is shown only if its ShowOnSoftwareConverter override returns true, and no login check is made.
 * Otherwise the RMSConvLogin cookie is decrypted and compared with the configured web password. A
 * mismatch redirects to Login, carrying the current path and query.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using AlleRen.Model;
using AlleRen.Tools;
using System.Text.Encodings.Web;

namespace AlleRen.Pages.Shared
{
    public abstract class ConverterBasePageModel : PageModel
    {
        protected virtual bool ShowOnSoftwareConverter()
        {
            return false;
        }

        public virtual IActionResult OnGet()
        {
            if (Helper.IsRunningAsSoftware && !Helper.RunningIntegrationTest)
            {
                if (ShowOnSoftwareConverter())
                {
                    return Page();
                }
                else
                {
                    return NotFound();
                }
            }


            string cookie = Request.Cookies["RMSConvLogin"];
            string password = null;
            if (cookie != null)
            {
                password = AES128.Decrypt(cookie);
            }

            if (password != AlleRen.Model.Settings.Instance.WebUserPassword)
            {
                string redirectUrl = $"{Request.Path}{Request.QueryString}";

                // Example: /Network?x=1 gives Login?RedirectUrl=%2FNetwork%3Fx%3D1, while a bare /
                // gives plain Login.
                string redirectQuery = $"?RedirectUrl={UrlEncoder.Default.Encode(redirectUrl)}";

                if (redirectUrl.Length <= 1)
                {
                    redirectQuery = string.Empty;
                }

                return Redirect($"Login{redirectQuery}");
            }

            return Page();
        }
    }
}
