/*
 * Immutable pair of a job id and name, as listed by DeviceUtil.query_jobs; default(Job) has id 0
 * and a null name.
 */
using System;

namespace Selnenia.Device.Util
{
    public struct Job
    {
        private UInt32 id_;
        private string name_;

        public Job(UInt32 id, string name)
        {
            this.id_ = id;
            this.name_ = name;
        }

        public UInt32 id
        {
            get { return id_; }
        }

        public string name
        {
            get { return name_; }
        }
    }
}
