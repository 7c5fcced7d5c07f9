/*
 * Report kinds; Auto omits the requestType form field.
 */
namespace ZalnoRel.Report.Client;

public enum ReportRequestType
{
    Auto,
    CriticalLog,
    Log,
    Feature,
    Feedback
}
