namespace Torbeno
{
    /// <summary>
    /// Payload of "getFileCurrentStatus": the plan history of a file as an HTML body and its CSS.
    /// </summary>
    public class GetFileCurrentStatusApiResult
    {
        public string PlanHistoryHtml { get; set; }
        public string PlanHistoryCss { get; set; }
    }
}
