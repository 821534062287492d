// Stand-in for the maker's data library: API results, exam download status, application
// registry data and the JSON answer wrappers.
using System;
using System.Collections.Generic;
using Obvorix.Data.Enums;
using Newtonsoft.Json;

namespace Obvorix.Data.Enums
{
    public enum LanType
    {
        None,
        Host,
        Client
    }

    public enum ResultSource
    {
        UpdateService
    }

    public enum ErrorNumber
    {
        DownloadPackageFailed = 3001
    }
}

namespace Obvorix.Data
{
    public class StatusInfo
    {
        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public string FriendlyMessage { get; set; }
    }

    public class APIResult
    {
        public object Data { get; set; }

        public ResultSource Source { get; set; }

        public StatusInfo StatusInfo { get; set; }
    }

    public class ApiResult<T>
    {
        public ApiResult(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }
}

namespace Obvorix.Data.UpdateServices
{
    public abstract class DownloadStatus
    {
        public abstract int DownloadedPackages { get; }

        public abstract int PackagesToDownloadCount { get; }

        public bool HasCompleted { get; set; }
    }

    public class ExamStatus
    {
        public string MetaPackageID { get; set; }

        public string ExamDescription { get; set; }

        public string CurrentStatus { get; set; }

        public int DownloadPercent { get; set; }

        public long DownloadSize { get; set; }

        /// <summary>A size in bytes as megabytes, for example 1572864 as "1.50 MB".</summary>
        public static string FormatDownloadSize(long bytes)
        {
            return (bytes / 1024.0 / 1024.0).ToString("F") + " MB";
        }
    }
}

namespace Obvorix.Data.Exams
{
    /// <summary>Where one type of application records its install folder in the registry.</summary>
    public class ApplicationVersion
    {
        public string Type { get; set; }

        public List<ApplicationRegistry> RegData { get; set; }
    }

    public class ApplicationRegistry
    {
        public string Path { get; set; }

        public string Subkey { get; set; }

        public string Extension { get; set; }
    }
}

namespace Obvorix.Common
{
    public class JsonResponse<T>
    {
        public JsonResponse(T data)
        {
            Data = data;
        }

        public T Data { get; set; }
    }

    public class JsonRunningResponse<T> : JsonResponse<T>
    {
        public JsonRunningResponse(T data) : base(data)
        {
        }
    }

    public class ServerIsUpdatingResponse<T> : JsonResponse<T>
    {
        public ServerIsUpdatingResponse(T data) : base(data)
        {
        }
    }

    public class FileSizeResponse<T> : JsonResponse<T>
    {
        public FileSizeResponse(T data) : base(data)
        {
        }
    }
}

namespace Obvorix.DataLibrary.Models
{
    /// <summary>An answer in the OData v2 JSON form, {"d": value}.</summary>
    public class V2Response<T>
    {
        public V2Response(T value)
        {
            D = value;
        }

        [JsonProperty("d")]
        public T D { get; set; }
    }
}
