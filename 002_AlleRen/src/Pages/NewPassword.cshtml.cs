/*
 * Page model relying wholly on ConverterBasePageModel.OnGet to gate access.
 */
using AlleRen.Pages.Shared;

namespace AlleRen.Pages
{
    public class NewPassword : ConverterBasePageModel
    {

    }
}
