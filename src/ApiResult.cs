/*
 * Defines result shapes for timetable data and for remote calls.
 */
using System.Collections.Generic;

namespace AlriLin
{
    public class TimetablePayload
    {
        public UserInfo User { get; set; }
        public List<TaskItem> Tasks { get; set; }
    }

    /// <summary>
    /// Pairs outcome fields with a typed Data value.
    /// </summary>
    public class ApiResult<T>
    {
        public bool Ok { get; set; }
        public bool Unauthorized { get; set; }
        public string Error { get; set; }
        public int Status { get; set; }
        public T Data { get; set; }
    }
}
