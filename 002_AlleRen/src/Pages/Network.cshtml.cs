/*
 * Page model using the base class's login check and software-converter rule unchanged.
 */
using AlleRen.Pages.Shared;

namespace AlleRen.Pages
{
    public class Network : ConverterBasePageModel
    {

    }
}
