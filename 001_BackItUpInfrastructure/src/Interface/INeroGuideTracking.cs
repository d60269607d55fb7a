namespace BackItUp.Infrastructure.Interface
{
    /// <summary>
    /// A guidance tracking context: four operation levels, screen, error code and two messages.
    /// </summary>
    public interface INeroGuideTracking
    {
        int ContextError { get; set; }
        int ContextOperationLevelOne { get; set; }
        int ContextOperationLevelTwo { get; set; }
        int ContextOperationLevelThree { get; set; }
        int ContextOperationLevelFour { get; set; }
        int ContextScreen { get; set; }
        string ErrorMessage { get; set; }
        string ExtraMessage { get; set; }
    }
}
