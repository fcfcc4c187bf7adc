namespace EvreRio
{
	using System.Web;
	using System.Web.Services;
	using System.Web.Services.Protocols;
	using System.Xml;
	using System.Xml.Serialization;
	using System.ComponentModel;
    using System.Configuration;
	
	/// <summary>
    /// This is the Registration module for the search web service.
    /// It returns the registration response as an Xml string, pointing to the
    /// Query, Registration and About services of the same application.
	/// </summary>
	[WebService(Namespace="urn:Microsoft.Search")]
	public class RaldeTecRegistration : System.Web.Services.WebService
	{
		private System.ComponentModel.IContainer components = null;

		public RaldeTecRegistration()
		{
			//CODEGEN: This call is required by the ASP+ Designer.
			InitializeComponent();
		}
		private void mdebug(string mess) {}
		
		[WebMethod( CacheDuration=86400 )]
		public string Registration(string registrationxml)
		{
			mdebug("helloregistrationn");
			string physicalPath = System.Web.HttpContext.Current.Server.MapPath( "." );
			string httpPath = System.Configuration.ConfigurationSettings.AppSettings["ServerPath"]+System.Web.HttpContext.Current.Request.ApplicationPath+ "/";
            
			System.Xml.XmlDocument registrationResponse = new XmlDocument();
			registrationResponse.Load(physicalPath+"\\RegistrationResponse.xml");

			XmlNamespaceManager nsResponse = new  XmlNamespaceManager(  registrationResponse.NameTable );
			nsResponse.AddNamespace("ns","urn:Microsoft.Search.Registration.Response");
      
			registrationResponse.SelectSingleNode("//ns:QueryPath",nsResponse).InnerText = httpPath + "Query.asmx";
			registrationResponse.SelectSingleNode("//ns:RegistrationPath",nsResponse).InnerText = httpPath + "Registration.asmx";
			registrationResponse.SelectSingleNode("//ns:AboutPath",nsResponse).InnerText = httpPath + "about.asmx"; 
            
            
			return registrationResponse.InnerXml;
		}

		#region Web Services Designer generated code
		
		//NOTE: The following procedure is required by the Web Services Designer
		//It can be modified using the Web Services Designer.
		//Do not modify it using the code editor.
		[System.Diagnostics.DebuggerStepThrough()]
		private void InitializeComponent()
		{
		}
		
		protected override void Dispose( bool disposing )
		{
			//CODEGEN: This procedure is required by the ASP+ Designer
			//Do not modify it using the code editor.
			if(disposing && components != null)
			{
				components.Dispose();
			}
			
			base.Dispose(disposing);		
		}
		#endregion

	}
}
