// Stand-in for AD FS, the host that loads the adapter: it creates the adapter from its type name,
// loads the pipeline, prints the registration and serves the sign-in on 127.0.0.1, calling the
// adapter as AD FS does. It is not AD FS and does no primary sign-in: GET /?upn=USER stands for it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.IdentityServer.Web.Authentication.External;

namespace AdfsHost
{
    /// <summary>
    /// Holds only ContextId, Lcid and Data; the AD FS context also carries an ActivityId, which
    /// this stub leaves out.
    /// </summary>
    public class AuthenticationContext : IAuthenticationContext
    {
        public AuthenticationContext(int lcid)
        {
            ContextId = Guid.NewGuid().ToString();
            Lcid = lcid;
            Data = new Dictionary<string, object>();
        }

        public string ContextId { get; private set; }
        public int Lcid { get; private set; }
        public Dictionary<string, object> Data { get; private set; }
    }

    /// <summary>
    /// Carries nothing to the adapter, unlike AD FS, whose proof data exposes the posted form
    /// fields through its Properties dictionary.
    /// </summary>
    public class ProofData : IProofData
    {
    }

    /// <summary>
    /// Hands the adapter no configuration, unlike AD FS, which passes the configuration file given
    /// at registration as a Data stream.
    /// </summary>
    public class MethodConfigData : IAuthenticationMethodConfigData
    {
    }

    public static class Program
    {
        public const string AdapterTypeName = "IxrivexAdfsMfaPlugin.IxrivexAuthenticationAdapter, IxrivexAdfsMfaPlugin";

        private static IAuthenticationAdapter adapter;
        private static readonly Dictionary<string, AuthenticationContext> contexts = new Dictionary<string, AuthenticationContext>();

        /// <summary>
        /// Creates the adapter from its type name, as AD FS does with the name given at registration.
        /// </summary>
        public static IAuthenticationAdapter CreateAdapter()
        {
            return (IAuthenticationAdapter)Activator.CreateInstance(Type.GetType(AdapterTypeName, true), true);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            adapter = CreateAdapter();
            adapter.OnAuthenticationPipelineLoad(new MethodConfigData());

            var meta = adapter.Metadata;
            Console.WriteLine("Registered: " + meta.AdminName);
            foreach (int lcid in meta.AvailableLcids) {
                Console.WriteLine("  {0}: {1} - {2}", lcid, meta.FriendlyNames[lcid], meta.Descriptions[lcid]);
            }
            Console.WriteLine("  methods: " + string.Join(", ", meta.AuthenticationMethods));
            Console.WriteLine("  identity claims: " + string.Join(", ", meta.IdentityClaims) + ", requires identity: " + meta.RequiresIdentity);

            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            Console.WriteLine("Sign in at http://127.0.0.1:{0}/?upn=USER (Ctrl+C stops)", port);
            Console.CancelKeyPress += (s, e) => {
                adapter.OnAuthenticationPipelineUnload();
                listener.Close();
            };
            while (listener.IsListening) {
                HttpListenerContext ctx;
                try {
                    ctx = listener.GetContext();
                } catch (Exception) {
                    break;
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private static void Serve(HttpListenerContext ctx)
        {
            string html;
            try {
                html = ctx.Request.HttpMethod == "POST" ? Continue(ctx.Request) : Begin(ctx.Request);
            } catch (Exception e) {
                html = "<html><body><pre>" + HttpUtility.HtmlEncode(e.ToString()) + "</pre></body></html>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Begin(HttpListenerRequest request)
        {
            string upn = request.QueryString["upn"];
            if (upn == null) {
                return "<html><body>Open /?upn=USER to sign in as USER.</body></html>";
            }
            int lcid = 1033;
            if (request.UserLanguages != null && request.UserLanguages.Length > 0) {
                try {
                    lcid = new CultureInfo(request.UserLanguages[0].Split(';')[0]).LCID;
                } catch (CultureNotFoundException) {
                }
            }
            var context = new AuthenticationContext(lcid);
            lock (contexts) {
                contexts[context.ContextId] = context;
            }
            var claim = new Claim(adapter.Metadata.IdentityClaims[0], upn);
            if (!adapter.IsAvailableForUser(claim, context)) {
                return "<html><body>The method is not available for " + HttpUtility.HtmlEncode(upn) + ".</body></html>";
            }
            return Render(adapter.BeginAuthentication(claim, request, context), context);
        }

        private static string Continue(HttpListenerRequest request)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding)) {
                body = reader.ReadToEnd();
            }
            AuthenticationContext context;
            lock (contexts) {
                contexts.TryGetValue(HttpUtility.ParseQueryString(body)["Context"] ?? "", out context);
            }
            if (context == null) {
                return "<html><body>Unknown sign-in context. Start again at /?upn=USER.</body></html>";
            }
            IAdapterPresentation page;
            Claim[] claims;
            try {
                page = adapter.TryEndAuthentication(context, new ProofData(), request, out claims);
            } catch (ExternalAuthenticationException ex) {
                return Render(adapter.OnError(request, ex), context);
            }
            if (page != null) {
                return Render(page, context);
            }
            var list = new StringBuilder();
            foreach (var claim in claims) {
                list.Append("<li>" + HttpUtility.HtmlEncode(claim.Type + " = " + claim.Value) + "</li>");
            }
            return "<html><head><title>Signed in</title></head><body><h1>Signed in</h1><ul>" + list + "</ul></body></html>";
        }

        private static string Render(IAdapterPresentation page, IAuthenticationContext context)
        {
            var form = (IAdapterPresentationForm)page;
            int lcid = context.Lcid;
            return "<html><head><meta charset=\"utf-8\" /><title>" + HttpUtility.HtmlEncode(page.GetPageTitle(lcid)) + "</title>" +
                form.GetFormPreRenderHtml(lcid) + "</head><body>" +
                form.GetFormHtml(lcid).Replace("%AuthMethod%", adapter.Metadata.AdminName).Replace("%Context%", context.ContextId) +
                "</body></html>";
        }
    }
}
