/*
 * Serves the login page, except on a software converter outside an integration test, where it
 * answers 404 Not Found.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using AlleRen.Tools;

namespace AlleRen.Pages
{
    public class Login : PageModel
    {
        public virtual IActionResult OnGet()
        {
            if(Helper.IsRunningAsSoftware && !Helper.RunningIntegrationTest)
            {
                return NotFound();
            }

            return Page();
        }
    }
}
