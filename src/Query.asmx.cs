/*
 * Answers search requests that arrive as XML over a web service. Query reads the query text,
 * domain and start offset from the request, picks a response template by language, and fills the
 * template's Range element with XML built by QueryCatalog. QueryCatalog opens an Indexing Service
 * OLE DB connection and turns the user's text into a CONTAINS clause through parsequery. It then
 * appends the file-type filter and ORDER BY that readini derives from myini.txt, and writes one
 * page of results. The lang, mwer and order fields carry state between these steps, so readini
 * must run before mwer and order are appended.
 */
namespace EvreRio {
    using System;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;
    using System.ComponentModel;
    
    using System.Data;
    using System.Data.OleDb;
    using System.Configuration;
    using System.Text;
    

    [WebService(Namespace="urn:Microsoft.Search")]
	public class QueryService : System.Web.Services.WebService {
        /// <summary>
        /// Raw lines of myini.txt and how many were read; readini fills them and mygetinival
        /// searches them.
        /// </summary>
        private string[] myinis;
        private int inisnum;
        private void mdebug(string mess) {
        }
		/// <summary>
		/// Read from AppSettings when the instance is built; caps how many rows QueryCatalog writes
		/// per page.
		/// </summary>
		private int ResultsPerPage = Convert.ToInt32(System.Configuration.ConfigurationSettings.AppSettings["ResultsPerPage"].ToString());
		private string physicalPath = System.Web.HttpContext.Current.Server.MapPath(".");
		/// <summary>
		/// Base URL for the images in the response: the ServerPath setting, then the application
		/// path, then a slash.
		/// </summary>
		private string httpPath = System.Configuration.ConfigurationSettings.AppSettings["ServerPath"]+System.Web.HttpContext.Current.Request.ApplicationPath+ "/";
		/// <summary>
		/// Stays 16 unless Query sees the one domain id it checks, which sets 17; the value selects
		/// both the response template and the connection locale.
		/// </summary>
		private int lang=16;
        /// <summary>
        /// Indexed by the sortpos value from myini.txt, so valid positions are 0 through 6.
        /// </summary>
        private string[] sorts = new string[]  {"rank Desc", "filename", "size asc", "size desc", "write asc" , "write desc", "DocAuthor" };
        private string order = "";
        /// <summary>
        /// SQL fragments built by readini and appended after the CONTAINS clause; mwer stays empty
        /// unless onlyselext is 1.
        /// </summary>
        private string mwer = "";
        private System.ComponentModel.IContainer components = null;
		
		public QueryService() {
			//CODEGEN: This call is required by the ASP+ Designer.
			InitializeComponent();
		}
		
		#region Web Services Designer generated code
		
		//NOTE: The following procedure is required by the Web Services Designer
		//It can be modified using the Web Services Designer.
		//Do not modify it using the code editor.
		[System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
        }
		
		protected override void Dispose( bool disposing ) {
			//CODEGEN: This procedure is required by the ASP+ Designer
			//Do not modify it using the code editor.
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);		
		}
		
		#endregion
		
		/// <summary>
		/// CacheDuration keeps each response for 3600 seconds per distinct queryXml value, so a
		/// repeated identical request within that time does not reach the catalog.
		/// </summary>
		[WebMethod( CacheDuration=3600 )]
        public string Query(string queryXml)
        {   
			mdebug("Wquery  ups1");
            // Empty input returns an empty string with no response envelope.
            if(queryXml.Length ==0)
            {
                return "";
            }

			string queryString;
			int startAt= 1;
            XmlDocument queryDom = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities named in the
            // request.
            queryDom.XmlResolver = null;
            
			mdebug("Wquery  ups2");

            try
            {
                queryDom.LoadXml(queryXml);
            
                //instantiate a namespace manager
                    XmlNamespaceManager ns = new  XmlNamespaceManager(  queryDom.NameTable );
                    ns.AddNamespace("ns","urn:Microsoft.Search.Query");
                    ns.AddNamespace("oc","urn:Microsoft.Search.Query.Office.Context");
                // A missing domain attribute yields an empty string, which leaves lang at 16.
                string domain =queryDom.SelectSingleNode("//ns:Query/@domain",ns)?.InnerText ?? "";
			    if(domain.ToLower() == "{0E17136E-8694-41b0-9259-4EE6D90CE359}".ToLower())
							lang=17;	
                
                
                //Retrieve the query text from the passed in request xml
                queryString = queryDom.SelectSingleNode("//ns:QueryText",ns).InnerText;
                string documenttype = queryDom.SelectSingleNode("//oc:Name",ns)?.InnerText;
                try
                {
                  // A missing or non-numeric StartAt throws here and falls back to 1.
                  startAt = Convert.ToInt32(queryDom.SelectSingleNode("//ns:StartAt",ns).InnerText);
                }
                catch
                {
                    startAt = 1;
                }
                mdebug("Wquery  ups3");
                
            }
            catch
            {
                // Any failure to parse the request, such as malformed XML or a missing QueryText
                // node, makes the whole raw input the query text.
                queryString = queryXml;
            }

			mdebug("Wquery  ups4");
            XmlDocument queryResponse = new XmlDocument();

            try
            {
            if(this.lang==16) 	
					queryResponse.Load( physicalPath + "\\ResponseWrapper.xml" );
				else queryResponse.Load( physicalPath + "\\ResponseWrapperR.xml" );
            }
            catch
            {
                // Without a readable template there is nothing to fill, so the reply is empty.
                return "";
            }
			mdebug("Wquery  ups5");

            //instantiate a namespace manager
            XmlNamespaceManager nsResponse = new  XmlNamespaceManager(  queryResponse.NameTable );
            nsResponse.AddNamespace("ns","urn:Microsoft.Search.Response");
            
			mdebug("Wquery  ups6");
            // The template must contain a Range element in the response namespace; its inner XML
            // is replaced by the fragment QueryCatalog returns.
            queryResponse.SelectSingleNode("//ns:Range",nsResponse).InnerXml =QueryCatalog(queryString, startAt);
            
            return queryResponse.InnerXml;
        }
////////////////////////////////////////////////////////////////////
		string mygetinival(string vname)
		{
            // Only the first line starting with "name=" counts. For example, the line "sortpos=2"
            // gives "2" for sortpos, and a name with no line gives "".
            for (int i = 0; i < inisnum; i++)
            {
                if (myinis[i].StartsWith(vname + "="))
                {
                    return myinis[i].Substring(vname.Length + 1);
                }
            }
			return "";
		}
        void readini()
		{
		string filename = System.Web.HttpContext.Current.Server.MapPath(".") + "\\myini.txt";
        // Only 100 lines fit; the 101st assignment throws, the empty catch swallows it, and only
        // the first 100 lines are kept.
        myinis = new string[100];
        inisnum = 0;
        StreamReader objStreamReader = new StreamReader(filename);
            try
            {
                
            // The do/while stores a line before checking Peek, so at least one read is always
            // attempted.
            do {
                myinis[inisnum] = objStreamReader.ReadLine();
                inisnum++;
            } while (objStreamReader.Peek() != -1);
            
            }
      catch
      {}
      finally
      {
          objStreamReader.Close();
      }
        // Each enabled type flag adds a LIKE test, joined by OR. For example, sword=1 and spdf=1
        // yield " AND (filename LIKE '%.doc' OR filename LIKE '%.pdf') ".
        if (mygetinival("onlyselext") == "1")
        {
            if (mygetinival("sword") == "1") mwer = "filename LIKE '%.doc'";
            if (mygetinival("sxls") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.xls'";
            }
            if (mygetinival("sppnt") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.pp%'";
            }
            if (mygetinival("sweb") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.htm%'";
            }
            if (mygetinival("srtf") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.rtf'";
            }
            if (mygetinival("stxt") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.txt'";
            }
            if (mygetinival("spdf") == "1")
            {
                if (mwer.Length > 0) mwer += " OR";
                mwer += " filename LIKE '%.pdf'";
            }
            // If no type flag is set, mwer stays empty and no filter is added.
            if (mwer.Length > 0) mwer = " AND (" + mwer + ") ";
        }
        
			// Int32.Parse throws on an empty or non-numeric sortpos, and a value outside 0–6
			// throws when indexing sorts.
			int sortpos = Int32.Parse(mygetinival("sortpos"));
			order = " ORDER BY " + sorts[sortpos];
			
		}
/////////////////////////////////////////////
        private string QueryCatalog(string queryString, int startAt) 
        {
            // The fragment written here becomes the inner XML of the template's Range element.
            StringWriter stringWriter  = new StringWriter() ;
            XmlTextWriter myWriter = new XmlTextWriter( stringWriter );
			mdebug("query  ups1");
			string catalog = System.Configuration.ConfigurationSettings.AppSettings["Catalog"];

            System.Data.OleDb.OleDbConnection sqlConnection = null;
            try
            {

			// The locale follows lang: 1058 for lang 16, otherwise 1049.
			string connstr = "Provider=MSIDXS; Locale Identifier=1049;";
			if (this.lang==16) 
					connstr = "Provider=MSIDXS; Locale Identifier=1058;";
			sqlConnection = new System.Data.OleDb.OleDbConnection(connstr) ;
            sqlConnection.Open()  ;

			mdebug("query  ups2");

            string sqlString = "select DocTitle,FileName,characterization,Rank,Path, size, write, DocAuthor ";
            // The catalog name comes from AppSettings; catalog..SCOPE() searches that whole
            // catalog.
            sqlString += "from " + catalog + "..SCOPE() ";
            sqlString += "where ";

			// Doubling apostrophes keeps them inside the single-quoted CONTAINS literal that
			// parsequery builds.
			sqlString += parsequery(queryString.Replace("'", "''"));
			mdebug("query  ups2_1");
			
			mdebug(sqlString);
			// readini must run before the next line appends mwer and order.
			readini();
            sqlString = sqlString + mwer +order;


            OleDbDataAdapter sqlDataAdapter = new OleDbDataAdapter(sqlString, sqlConnection);
			mdebug("query  ups3");
            mdebug(sqlString);

            DataSet ds = new DataSet();
            // Fill loads every matching row, and paging then happens in memory.
            sqlDataAdapter.Fill(ds);
            
            int count = ds.Tables[0].Rows.Count;
			mdebug("caunt=" + count.ToString() + " starta=" + startAt.ToString());
            
            //Start the xml elements needed for the response

            myWriter.WriteElementString("StartAt", startAt.ToString());
            // Count reports ResultsPerPage even when fewer rows remain on the page.
            myWriter.WriteElementString("Count", ResultsPerPage.ToString());
            myWriter.WriteElementString("TotalAvailable", count.ToString());

            myWriter.WriteStartElement("Results");

            myWriter.WriteStartElement("Content", "urn:Microsoft.Search.Response.Content");
            myWriter.WriteStartElement("Image");
 			 myWriter.WriteAttributeString("source", httpPath+"/gLogo.gif");
           myWriter.WriteEndElement();    


            //Add the xml containing the results to the response
            for(int i = startAt-1;((i<count)&&i<(startAt-1+ ResultsPerPage)); i++)
            {

            // Each row in the page window becomes one Heading. With startAt 11, ResultsPerPage 10
            // and 25 rows, the loop covers indexes 10 to 19; with startAt past the row count, no
            // Heading is written.
            myWriter.WriteStartElement("Heading");
            myWriter.WriteAttributeString("collapsible", "true");
            // An empty title falls back to the literal "No Title".
            if(ds.Tables[0].Rows[i]["DocTitle"] != null && ds.Tables[0].Rows[i]["DocTitle"].ToString().Length > 0)
                myWriter.WriteElementString("Text", StripHtml(ds.Tables[0].Rows[i]["DocTitle"].ToString()).Trim());
            else
                myWriter.WriteElementString("Text", "No Title");
            
              
            // Author and description paragraphs appear only when the column has text.
            if(ds.Tables[0].Rows[i]["DocAuthor"] != null && ds.Tables[0].Rows[i]["DocAuthor"].ToString().Length > 0)
            {
                myWriter.WriteStartElement("P");
                myWriter.WriteStartElement("Char");
                myWriter.WriteAttributeString("light", "true");
                myWriter.WriteAttributeString("bold", "true");
                myWriter.WriteString("Author: ");
                myWriter.WriteEndElement();
                myWriter.WriteString(StripHtml(ds.Tables[0].Rows[i]["DocAuthor"].ToString()));
                myWriter.WriteEndElement();
            }

            if(ds.Tables[0].Rows[i]["characterization"] != null && ds.Tables[0].Rows[i]["characterization"].ToString().Length > 0)
            {
                myWriter.WriteStartElement("P");
                myWriter.WriteStartElement("Char");
                myWriter.WriteAttributeString("light", "true");
                myWriter.WriteAttributeString("bold", "true");
                myWriter.WriteString("Description: ");
                myWriter.WriteEndElement();
                myWriter.WriteString(StripHtml(ds.Tables[0].Rows[i]["characterization"].ToString()));
                myWriter.WriteEndElement();
            }


            // The size and date paragraph is always written; the write column is cast to DateTime.
            myWriter.WriteStartElement("P");
            myWriter.WriteStartElement("Char");
            myWriter.WriteAttributeString("light", "true");
            myWriter.WriteString("Size: ");
            myWriter.WriteEndElement();

            myWriter.WriteStartElement("Char");
            myWriter.WriteAttributeString("light", "true");
            myWriter.WriteAttributeString("bold", "true");
            myWriter.WriteString(ds.Tables[0].Rows[i]["size"].ToString());
            myWriter.WriteEndElement();

            myWriter.WriteStartElement("Char");
            myWriter.WriteAttributeString("light", "true");
            myWriter.WriteString(" Date:");
            myWriter.WriteEndElement();

            myWriter.WriteStartElement("Char");
            myWriter.WriteAttributeString("light", "true");
            myWriter.WriteAttributeString("bold", "true");
            myWriter.WriteString(((DateTime)ds.Tables[0].Rows[i]["write"]).ToShortDateString());
            myWriter.WriteEndElement();

            myWriter.WriteEndElement();


            // The link points at the document's Path and shows its FileName; the second
            // WriteEndElement below closes the Heading.
            myWriter.WriteStartElement("Hyperlink");
			
			
                myWriter.WriteAttributeString("url", ds.Tables[0].Rows[i]["Path"].ToString());
				
				myWriter.WriteElementString("Text", ds.Tables[0].Rows[i]["FileName" ].ToString());
			
            myWriter.WriteEndElement();
            myWriter.WriteEndElement();
            }
            // Closed here after the rows are read; the finally block calls Close again, which is
            // allowed on a closed OleDbConnection.
            sqlConnection.Close();
			// The fixed footer follows the results: a rule, a link with text, another rule, then
			// an image.
			myWriter.WriteElementString("HorizontalRule", "");

			            myWriter.WriteStartElement("Hyperlink");
			
			
			                myWriter.WriteAttributeString("url", "http://www.vendor.example");
							myWriter.WriteElementString("Text", "Visit our site for Updates www.vendor.example");
			            myWriter.WriteEndElement();

			myWriter.WriteElementString("HorizontalRule", "");
			

			myWriter.WriteStartElement("Image");
				  myWriter.WriteAttributeString("source", httpPath+"/oz15owide.gif");
			myWriter.WriteEndElement();    



            // These close the Content and Results elements opened before the loop.
            myWriter.WriteEndElement(); //Content
            myWriter.WriteEndElement(); //Results

            myWriter.Close();
            
            return stringWriter.ToString();
            }
            catch(SoapException)
            {
                
                // Only a SoapException is caught here; any other exception leaves the method once
                // finally has closed the connection.
                return "";
            }
            finally
            {
                if (sqlConnection != null) sqlConnection.Close();
            }


        }
			
        [WebMethod]
        public string Status()
        {
            // Returns a fixed string without touching the catalog or configuration.
            return "SUCCESS";
        }
        private string StripHtml(string html) {

            // let's work with the html string as a string builder
            StringBuilder sbHtml = new StringBuilder(html);
            // Tags and the quote entity are dropped and &amp; becomes &, so "A <b>B</b> &amp; C"
            // becomes "A B & C". Because &amp; is handled last, "&amp;quot;" ends as "&quot;".
            sbHtml.Replace("<b>", "");
            sbHtml.Replace("</b>", "");
            sbHtml.Replace("<br>", "");
            sbHtml.Replace("&quot;", "");
            sbHtml.Replace(" ... ", "");
            sbHtml.Replace("&amp;", "&");
            return sbHtml.ToString();
        }
        private string parsequery(string quu)
        {
            // Builds an Indexing Service CONTAINS condition from the query text. For example, cat
            // dog becomes CONTAINS(' "cat" AND "dog"')>0. Words are split on spaces and joined by
            // the pending operator, which defaults to AND after each word.
            string retstr = "CONTAINS('";
            string wword;
            string prevop = " ";
            int iquu = quu.Length;
            int i=0,j=0;
            mdebug("query  parse iquu=" + quu);
            for (; i < iquu; i++)
            {
                mdebug("query  parse i=" + i + " retstr=" + retstr);
                // A double-quoted phrase is copied whole, quotes included, and i is left on the
                // closing quote.
                if (quu[i] == '\"')
                {
                    j = i;++i; while (i < iquu && quu[i] != '\"') i++;
                    // For an unterminated phrase a closing quote is appended, and since iquu is
                    // unchanged the loop then ends.
                    if (i == iquu) quu += "\"";
                    retstr += prevop + quu.Substring(j, i - j + 1);
                    j = i+1;
                }
                // A space ends the word that runs from j to i.
                if (quu[i] == ' ')
                {
                    
                    wword = quu.Substring(j, i - j);
                    mdebug("query  parse2 i=" + i);
                    // A trailing ** asks for inflected forms, so run** becomes
                    // FORMSOF(INFLECTIONAL,"run").
                    if (wword.EndsWith("**")) wword = "FORMSOF(INFLECTIONAL,\"" + wword.TrimEnd('*') + "\")";
                    else wword = "\"" + wword + "\"";
                    // An empty word, from repeated spaces or a space after a phrase, is skipped
                    // but still resets prevop.
                    if (i - j > 0) retstr += prevop + wword;
                    j = i + 1;
                    prevop = " AND ";
                    mdebug("query  parse3 i=" + i);


                    // An operator token after the space sets the next join and is skipped. The
                    // strict < means it must be followed by at least one more character, or it is
                    // treated as a word.
                    if (j+6< iquu && quu.Substring(j, 6) == "& NOT ")
                    {
                        j += 6; prevop = " AND NOT ";
                    }
                    else if (j + 8 < iquu && quu.Substring(j, 8) == "AND NOT ")
                    {
                        j += 8; prevop = " AND NOT ";
                    }
                    else if (j + 2 < iquu && quu.Substring(j, 2) == "& ")
                    {
                        j += 2; prevop = " AND ";
                    }
                    else if (j + 4 < iquu && quu.Substring(j, 4) == "AND ")
                    {
                        j += 4; prevop = " AND ";
                    }
                    else  if (j + 2 < iquu && quu.Substring(j, 2) == "| ")
                    {
                        j += 2; prevop = " OR ";
                    }
                    else  if (j + 3 < iquu && quu.Substring(j, 3) == "OR ")
                    {
                        j += 3; prevop = " OR ";
                    }
                    // Setting i to j-1 makes the loop's i++ resume at j.
                    i = j-1;
                    
                    mdebug("query  parse33 j=" + j);
                }

            }
            
            // The last word has no trailing space, so it is added here after the loop.
            if (i - j > 0)
            {
                wword = quu.Substring(j, i - j);
                if (wword.EndsWith("**")) wword = "FORMSOF(INFLECTIONAL,\"" + wword.TrimEnd('*') + "\")";
                else wword = "\"" + wword + "\"";
                retstr += prevop + wword; 
            }

            // Closes the quoted literal and keeps only rows whose CONTAINS rank is above zero.
            retstr = retstr + "')>0";
            return retstr;
        }
	}
}
