namespace AlleRen.Model.WebService
{
    /// <summary>
    /// Data object which will be used to call the webservice method 'RequestWebCamConfig'
    /// </summary>
    public class WebCamConfig
    {
        public WebCamConfig()
        {
        }

        /// <summary>
        /// Values are stored as received, with no validation.
        /// </summary>
        public string Url { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }
    }
}
