/*
 * Holds GUID strings as const fields, each named Guid_ plus a type or interface name. Being
 * constants, their values are copied into any code that references them at compile time.
 */
namespace Syromex.UpgradeWrap.Tasks
{
    #region TasksConst

    internal sealed class TasksConst
    {
        public const string Guid_AsyncTaskCompletedEventArgs = "8C976AA4-BCDA-47E0-9795-ADB1CEC4DA90";
        public const string Guid_CAsyncTaskCompletedEventArgs = "0793A28C-773C-4008-B4C1-B659FD4CD6AA";
        public const string Guid_IAsyncTask = "4E3A6D91-641A-4356-8EAA-F8013060D8C7";
        public const string Guid_IAsyncTaskEvents = "FD7329C8-492A-4474-A92B-EEDC9E7E216F";
        public const string Guid_IAsyncTaskHandlers = "8E5A4141-E55F-4CFB-B134-4895E0E08E06";
        public const string Guid_ICancelEventArgs = "6593D3F5-D715-412B-9D50-6D7D79487B9D";
        public const string Guid_IProgressChangedEventArgs = "EC9FDB86-97CB-4D16-9267-D30AD92C2586";
    } 
    #endregion
}
