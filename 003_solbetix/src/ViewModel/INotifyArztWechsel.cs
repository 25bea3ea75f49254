namespace solbetix.ViewModel
{
    /// <summary>
    /// Content that shows data depending on the current doctor and is told when the user switches
    /// to another doctor.
    /// </summary>
    public interface INotifyArztWechsel
    {
        void NotifyArztWechsel();
    }
}
