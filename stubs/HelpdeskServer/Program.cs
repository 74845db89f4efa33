// Stand-in for the helpdesk server, which can't be had here. It serves only what the notifier asks:
// GET /api/tickets?fromCommentId=N&status=S on http://localhost:PORT/, logged in by the `email` and
// `password` headers, from Data.xml beside this file, which is read again on every request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml.Linq;

namespace HelpdeskServer
{
    class Program
    {
        static void Main( string[] args )
        {
            string port = args.Length > 0 ? args[0] : "8080";
            var listener = new HttpListener();
            listener.Prefixes.Add( "http://localhost:" + port + "/" );
            listener.Start();
            Console.WriteLine( "Helpdesk stand-in on http://localhost:{0}/ serving {1}", port, DataFile() );

            while( true )
            {
                HttpListenerContext context = listener.GetContext();
                XElement response = Answer( context.Request );
                if( response == null )
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] body = Encoding.UTF8.GetBytes( response.ToString() );
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write( body, 0, body.Length );
                }
                context.Response.Close();
            }
        }

        // The reply that MainWindow reads: an Error for an unknown login, else each ticket of the asked
        // status with its comments over fromCommentId, or null for any other path
        static XElement Answer( HttpListenerRequest request )
        {
            if( request.Url.AbsolutePath != "/api/tickets" )
            {
                return null;
            }

            XElement data = XElement.Load( DataFile() );
            string email = request.Headers["email"];
            string password = request.Headers["password"];
            if( !data.Elements( "User" ).Any( u => (string)u.Attribute( "Email" ) == email && (string)u.Attribute( "Password" ) == password ) )
            {
                return new XElement( "Response", new XElement( "Error", "Invalid e-mail or password" ) );
            }

            long fromCommentId;
            long.TryParse( request.QueryString["fromCommentId"], out fromCommentId );
            var tickets = from t in data.Elements( "Ticket" )
                          where (string)t.Attribute( "Status" ) == request.QueryString["status"]
                          let comments = t.Element( "Comments" ).Elements( "Comment" ).Where( c => (long)c.Attribute( "Id" ) > fromCommentId ).ToArray()
                          where comments.Length > 0
                          select new XElement( "Ticket", t.Attribute( "Id" ), t.Element( "Subject" ), new XElement( "Comments", comments ) );
            return new XElement( "Response", new XElement( "Tickets", tickets ) );
        }

        // The data file beside this source file, so that an edit to it reaches the next request
        static string DataFile( [CallerFilePath] string sourceFile = "" )
        {
            return Path.Combine( Path.GetDirectoryName( sourceFile ), "Data.xml" );
        }
    }
}
