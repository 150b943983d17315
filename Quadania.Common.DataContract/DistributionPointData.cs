/*
 * Describes a distribution point: share path, credentials, URL, location, and whether it is the
 * default (Standard, labelled "Default"). It also keeps an Azure access token with the time it was
 * generated and its lifetime. Both of those are DateTime values that read DateTime.MinValue when
 * unset.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
    public class DistributionPointData
    {
		public System.Guid Id { get; set; }

		[Required]
		[StringLength(64)]
		public string Name { get; set; }

		[StringLength(512)]
		public string Description { get; set; }

		[Required]
		public System.Guid OrganizationId { get; set; }

		[StringLength(512)]
		public string Share { get; set; }

		[StringLength(128)]
		public string Username { get; set; }

		[StringLength(512)]
		public string Password { get; set; }

		[DisplayName("Default")]
		[Required]
		public bool Standard { get; set; }

		[StringLength(512)]
		public string URL { get; set; }

		[StringLength(64)]
		public string Location { get; set; }

		[Required]
		public bool Deleted { get; set; }

		public string AzureAccessToken { get; set; }

		public DateTime AzureAccessTokenGeneratedAt { get; set; }

		public DateTime AzureAccessTokenLifetime { get; set; }
	}
}
