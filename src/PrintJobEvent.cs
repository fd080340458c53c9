namespace PriteTro
{
    /// <summary>WinSpoolPrintMonitor 上报的一条本机新打印任务。</summary>
    public class PrintJobEvent
    {
        public string PrinterName;
        public uint JobId;
        public string DocumentName;
        public string MachineName;
    }
}
