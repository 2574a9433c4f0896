namespace AlleRen.Endpoints
{
    /// <summary>
    /// Server choice as the Settings and Pairing views post and show it ("Mode").
    /// </summary>
    public enum ConnectionMode
    {
        RO_CLOUD = 0,
        CUSTOM = 1,
    }
}
