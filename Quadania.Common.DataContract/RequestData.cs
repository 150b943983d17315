/*
 * Carries a request row that joins user, computer and application names and ids with its
 * registration time and a byte status. Only UserName has a length cap, at 256 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
    public class RequestData
    {
        public Guid RequestId { get; set; }
		[StringLength(256)]
        public string UserName { get; set; }
        public Guid ComputerId { get; set; }
        public string ComputerName { get; set; }
        public DateTime Registered { get; set; }

	    public Guid ApplicationId { get; set; }
		public string ApplicationName { get; set; }
	    public string ApplicationVersion { get; set; }
	    public byte Status { get; set; }
	}
}
