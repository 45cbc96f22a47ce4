/*
 * Shows one month of per-metric, per-day results for the configured site in a grid, and colours
 * each day cell against that metric's minimum and maximum. Page_Load fills in a default MM-yyyy
 * month and reads SiteID. btnRefresh_Click parses the month, loads the pivoted table through
 * sqlTestResultsData, binds it, and stores year and month in the grid's ID. ChangeRowColor styles
 * each bound row, reads that ID back, and calls a stored procedure per cell to build drill-down
 * tooltips; btnRefreshData_Click runs a metrics calculation procedure and then rebinds through
 * btnRefresh_Click.
 */
using System;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Globalization;

namespace BELRENO
{
    public partial class Default : System.Web.UI.Page
    {
        //////Global settings
        internal string currConStr = "";
        /// <summary>
        /// Read from appSettings in Page_Load on every request, because page fields do not survive
        /// a postback; the handlers that run later rely on it already being set.
        /// </summary>
        internal string SiteID = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            ////Set default month
            string year = System.DateTime.Now.ToString("yyyy");
            string month = System.DateTime.Now.ToString("MM");
            // The box is filled only when it is empty, so a month the user typed survives the
            // postback; btnRefresh_Click depends on the MM-yyyy form.
            if ((dpMonthYear.Text ?? "") == "") dpMonthYear.Text = month + "-" + year;
            SiteID = ConfigurationManager.AppSettings["SiteID"];

        }

        protected void btnRefresh_Click(object sender, EventArgs e)
        {
            
            int curr_year;
            int curr_month;

            string monthYear = dpMonthYear.Text;
            // Fixed positions in MM-yyyy: characters 0–1 are the month and 3–6 the year. Text
            // shorter than seven characters throws here, before the try block.
            string yearStr = monthYear.Substring(3, 4);
            string monthStr = monthYear.Substring(0, 2);

            curr_year = Convert.ToInt32(yearStr);
            curr_month = Convert.ToInt32(monthStr);

            try
            {
                DataTable data = sqlTestResultsData.GetTestResultsData(curr_year, curr_month, Convert.ToInt32(SiteID));

                dataMonthly.AutoGenerateColumns = true;
                // Columns are regenerated from the table itself, so ChangeRowColor can address
                // cells by the table's column positions.
                dataMonthly.Columns.Clear();
                dataMonthly.DataSource = data;
                // The grid ID holds year and month as "year;month", and ChangeRowColor splits it
                // on ';' to pass both to GetMultivalues.
                dataMonthly.ID = curr_year.ToString() + ";" + curr_month.ToString();

                if (data.Rows.Count > 0)
                {

                    dataMonthly.Visible = true;
                    lblNoData.Visible = true;
                    // The label is shown in both branches; only its text and the grid's visibility
                    // differ. Month names come from the current culture.
                    lblNoData.Text = "Daily usage statistics " + CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(curr_month) + " " + curr_year.ToString();
                    dataMonthly.DataBind();
                    dataMonthly.Style.Clear();
                }
                else
                {
                    dataMonthly.Visible = false;
                    lblNoData.Visible = true;
                    lblNoData.Text = "No results for " + CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(curr_month) + " " + curr_year.ToString();
                    dataMonthly.DataBind();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw ex;
            }


        }

        protected void btnRefreshData_Click(object sender, EventArgs e)
        {

            currConStr = ConfigurationManager.ConnectionStrings["connStr"].ConnectionString;
                
            SqlConnection conn = new SqlConnection(currConStr);
            SqlCommand cmd = new SqlCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = "CalculateMetrics";
            // Runs CalculateMetrics over the last 90 days for this site before the grid is
            // reloaded.
            cmd.Parameters.Add(new SqlParameter("@p_DaysBack", 90));
            cmd.Parameters.Add(new SqlParameter("@p_SiteID", SiteID));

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


            }

            catch (Exception ex)
            {
                conn.Close();
                Console.WriteLine(ex.Message);

                throw ex;
            }
            finally
            {
                conn.Close();
                conn.Dispose();
                // Because this call sits in finally, the grid is rebuilt for the month currently
                // in the box whether the procedure succeeded or threw.
                btnRefresh_Click(this, e);
            }

        }

        /// <summary>
        /// Column positions carry meaning: 1 is the metric ID, 2 is compared with 2 to decide on
        /// drill-down, 3 is the metric name, 4 and 5 are the minimum and maximum, and 6 onward are
        /// days named by their day number. Rows without a data item, such as the header, turn the
        /// cast into null, and the resulting exception goes to the outer catch, so those rows stay
        /// unstyled.
        /// </summary>
        protected void ChangeRowColor(object sender, GridViewRowEventArgs e)
        {


            try
            {
                if (((DataRowView)e.Row.DataItem).Row.ItemArray.Length > 0)
                {
                    int currCell;
                    int maxCell = ((DataRowView)e.Row.DataItem).Row.ItemArray.Length;

                    // Starts at 1, so column 0 is never styled.
                    for (currCell = 1; currCell < maxCell; currCell++)
                    {
                        // In any column, a null becomes a marker text with the MissingData class.
                        if (((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] == DBNull.Value)
                        {
                            e.Row.Cells[currCell].Text = "­­X";
                            e.Row.Cells[currCell].Attributes.Add("class", "MissingData");
                        }
                        else
                        {
                            ////Pull out the values that should be identified
                            if (currCell == 3)
                            {
                                BoundField metricName = (BoundField)((DataControlFieldCell)e.Row.Cells[currCell]).ContainingField;
                                metricName.ItemStyle.HorizontalAlign = HorizontalAlign.Left;
                                metricName.ItemStyle.CssClass = "MetricName";
                            }
                            else if ((int)((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] > 0)
                            {
                                // Only positive values reach this point; zero or negative day
                                // values get no class, and a non-int value makes the cast throw
                                // into the outer catch.
                                BoundField column = (BoundField)((DataControlFieldCell)e.Row.Cells[currCell]).ContainingField;///Grab the header of the assigned column

                                if (currCell <= 5)
                                {
                                    column.Visible = false;
                                }
                                else if (currCell > 5)
                                {

                                    // The bounds are parsed from text and must be integers. With
                                    // minimum 10 and maximum 20, a value of 5 gets LessMinimum, 25
                                    // gets MoreMaximum, and 10, 15 or 20 get InBetween.
                                    string metricMinimum = ((DataRowView)e.Row.DataItem).Row.ItemArray[4].ToString().Trim();
                                    string metricMaximum = ((DataRowView)e.Row.DataItem).Row.ItemArray[5].ToString().Trim();

                                    string[] parts = this.dataMonthly.ID.Split(';');
                                    string cYear = parts[0];
                                    string cMonth = parts[1];

                                    if ((int)((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] < Convert.ToInt32(metricMinimum))
                                    {

                                        e.Row.Cells[currCell].Attributes.Add("class", "LessMinimum");
                                    }
                                    else if ((int)((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] > Convert.ToInt32(metricMaximum))
                                    {
                                        e.Row.Cells[currCell].Attributes.Add("class", "MoreMaximum");
                                    }
                                    else if ((int)((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] >= Convert.ToInt32(metricMinimum) && (int)((DataRowView)e.Row.DataItem).Row.ItemArray[currCell] <= Convert.ToInt32(metricMaximum))
                                    {
                                        e.Row.Cells[currCell].Attributes.Add("class", "InBetween");
                                    }

                                    // When column 2 equals 2, each qualifying day cell makes its
                                    // own GetMultivalues call, using year and month from the grid
                                    // ID, the day from the column name and the metric ID from
                                    // column 1.
                                    if ((int)((DataRowView)e.Row.DataItem).Row.ItemArray[2] == 2)
                                    {
                                        string infoToShow = "";

                                        string connStr = ConfigurationManager.ConnectionStrings["connStr"].ConnectionString;

                                        SqlConnection conn = new SqlConnection(connStr);
                                        SqlCommand cmd = new SqlCommand();
                                        cmd.CommandType = CommandType.StoredProcedure;
                                        cmd.CommandText = "GetMultivalues";
                                        cmd.Parameters.Add(new SqlParameter("@pYear", cYear));
                                        cmd.Parameters.Add(new SqlParameter("@pMonth", cMonth));
                                        // The day is parsed from the bound table's column name, so
                                        // day columns must be named with integers.
                                        cmd.Parameters.Add(new SqlParameter("@pDay", Convert.ToInt32(((DataTable)dataMonthly.DataSource).Columns[currCell].ColumnName)));
                                        cmd.Parameters.Add(new SqlParameter("@pSiteID", SiteID));
                                        cmd.Parameters.Add(new SqlParameter("@pMetricID", (int)((DataRowView)e.Row.DataItem).Row.ItemArray[1]));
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

                                            for (int i = 0; i < dt.Rows.Count; i++)
                                            {
                                                // Each returned row adds its first column followed
                                                // by "; " and a newline; an empty result still
                                                // styles the cell, with an empty tooltip.
                                                infoToShow = infoToShow + dt.Rows[i].ItemArray[0].ToString() + "; \n";
                                            }

                                            e.Row.Cells[currCell].ToolTip = infoToShow;
                                            e.Row.Cells[currCell].Font.Underline = true;
                                            e.Row.Cells[currCell].ForeColor = Color.Blue;
                                            // Reads the class set by the bound comparison above
                                            // and puts DrillDown in front of it, so both classes
                                            // apply.
                                            e.Row.Cells[currCell].Attributes.Add("class", "DrillDown " + e.Row.Cells[currCell].Attributes["class"]);


                                        }

                                        catch (Exception ex)
                                        {
                                            conn.Close();
                                            // The outer catch receives this rethrow, which stops
                                            // styling the rest of this row.
                                            throw ex;
                                        }
                                        finally
                                        {
                                            conn.Close();
                                            conn.Dispose();
                                        }

                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // A failure is only written to the console, and binding continues with the next
                // row.
                Console.WriteLine(ex.ToString());
            }
        }

    }     


}
