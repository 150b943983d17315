/*
 * Keeps only the access fields of a distribution point: share, credentials, URL and the default
 * flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Quadania.Common.DataContract
{
	public class DistributionPointDataTiny
	{
		public DistributionPointDataTiny()
		{
		}

		/// <summary>
		/// Copies these fields from a full DistributionPointData, renaming Standard to IsDefault. A
		/// null source throws a NullReferenceException on the first line.
		/// </summary>
		public DistributionPointDataTiny(DistributionPointData source)
		{
			Share = source.Share;
			Username = source.Username;
			Password = source.Password;
			URL = source.URL;
			IsDefault = source.Standard;
		}

		[StringLength(512)]
		public string Share
		{
			get;
			set;
		}

		[StringLength(128)]
		public string Username
		{
			get;
			set;
		}

		[StringLength(512)]
		public string Password
		{
			get;
			set;
		}

		[StringLength(512)]
		public string URL
		{
			get;
			set;
		}

		public bool IsDefault
		{
			get;
			set;
		}
	}
}
