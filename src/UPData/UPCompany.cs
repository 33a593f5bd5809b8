using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using K2Data;

namespace UPData
{
	/// <summary>
	/// A company of UP On-Line; its connection string is kept encrypted with the K2 token.
	/// </summary>
	public class UPCompany
	{
		public string company;
		public bool disabled;
		public string connection;

		/// <summary>
		/// The listed companies, the disabled ones only when all, their connection only when
		/// connection.
		/// </summary>
		public static IEnumerable<UPCompany> Load(UP_OnLine settings, bool all, bool connection, K2ServiceLog log)
		{
			return (settings.companies ?? new List<UPCompany>()).Where(x => x != null && (all == true || x.disabled == false)).Select(x => new UPCompany() { company = x.company, disabled = x.disabled, connection = (connection == true ? x.connection : null) }).ToList();
		}

		/// <summary>
		/// The connection is base64 of IV (16 bytes) and AES-256-CBC of the connection string, the
		/// key being SHA-256 of the token; on failure it is cleared and logged.
		/// </summary>
		public static void Decrypt(UPCompany item, string token, K2ServiceLog log)
		{
			try
			{
				byte[] bytData = Convert.FromBase64String(item.connection);
				using (Aes objAes = Aes.Create())
				using (SHA256 objHash = SHA256.Create())
				{
					objAes.Key = objHash.ComputeHash(Encoding.UTF8.GetBytes(token));
					objAes.IV = bytData.Take(16).ToArray();
					using (ICryptoTransform objDecryptor = objAes.CreateDecryptor())
					{
						item.connection = Encoding.UTF8.GetString(objDecryptor.TransformFinalBlock(bytData, 16, bytData.Length - 16));
					}
				}
			}
			catch (Exception ex)
			{
				item.connection = null;
				K2ServiceLog.LogException(log, item.company, "UPCompany", "Decrypt", ex);
			}
		}

		public SqlConnection NewSQLConnection(K2ServiceLog log)
		{
			if (String.IsNullOrWhiteSpace(this.connection) == true)
			{
				K2ServiceLog.LogWarning(log, this.company, "UPCompany", "NewSQLConnection", UPTranslate.noConnection());
				return null;
			}
			return new SqlConnection(this.connection);
		}
	}
}
