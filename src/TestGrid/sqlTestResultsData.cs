/*
 * Loads one month of results for one site by running the PivotedResultsOrdered stored procedure
 * into a DataTable, with a new connection opened and disposed on every call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace BELRENO
{
	public class sqlTestResultsData
	{
		/// <summary>
		/// Year, month and site ID are sent as integer parameters. Default.ChangeRowColor indexes
		/// the returned table by column position, so its column order matters. Any error is
		/// rethrown to the caller once the connection is closed.
		/// </summary>
		public static DataTable GetTestResultsData(int pYear, int pMonth, int pSiteID)
		{
			string connStr = ConfigurationManager.ConnectionStrings["connStr"].ConnectionString;

			SqlConnection conn = new SqlConnection(connStr);
			SqlCommand cmd = new SqlCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "PivotedResultsOrdered";
			cmd.Parameters.Add(new SqlParameter("@pYear", pYear));
			cmd.Parameters.Add(new SqlParameter("@pMonth", pMonth));
			cmd.Parameters.Add(new SqlParameter("@pSiteID", pSiteID));

			cmd.Connection = conn;

			DataTable dt = new DataTable();
			SqlDataAdapter adapter = new SqlDataAdapter();

			cmd.CommandType = System.Data.CommandType.StoredProcedure;
			try
			{
				conn.Open();
				adapter.SelectCommand = cmd;
				adapter.Fill(dt);
				conn.Close();
				return dt;
			}

			catch (Exception e)
			{
				conn.Close();
				throw e;
			}
			finally
			{
				conn.Close();
				conn.Dispose();
			}
		}

		public sqlTestResultsData()
		{
		}
	}
}
