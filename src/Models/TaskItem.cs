using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Jaldedor.Translation;
using Jaldedor.ViewModels.InnerViewModels.MainScreenViewModels;

namespace Jaldedor.Models
{
    /// <summary>
    /// One project on the dashboard, with the start time and state of its latest scan task.
    /// </summary>
    public class TaskItem
    {
        public string ProjectUuid { get; set; }

        public string ProjectId { get; set; }

        public string ProjectName { get; set; }

        /// <summary>
        /// Null for a project that was never scanned.
        /// </summary>
        public DateTime? StartTime { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public TaskState State { get; set; } = TaskState.NeverScan;

        public string StateText => TranslationEngine.Instance[State.ToString()];
    }
}
