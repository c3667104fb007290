namespace WorkflowAPI.ResponseHandler.Utilities
{
    /// <summary>
    /// Enum.GetName of these members is the text the status reply carries, e.g. "Active".
    /// </summary>
    public enum Status
    {
        Active,
        SecondaryServerError
    }
}
