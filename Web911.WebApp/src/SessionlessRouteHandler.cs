using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Web911.WebApp
{
	/// <summary>
	/// Runs MVC for a route without the session. Mono's session module locks the session for
	/// every handler that implements IRequiresSessionState, as MvcHandler does, and does not
	/// honour [SessionState(Disabled)]; so a long-poll of AsyncEvent would hold every other
	/// request of its session until it is answered.
	/// </summary>
	public class SessionlessRouteHandler : IRouteHandler
	{
		public IHttpHandler GetHttpHandler(RequestContext requestContext)
		{
			return new SessionlessHandler(new MvcHandler(requestContext));
		}

		private class SessionlessHandler : IHttpAsyncHandler
		{
			private readonly IHttpAsyncHandler m_handler;

			public SessionlessHandler(IHttpAsyncHandler handler)
			{
				m_handler = handler;
			}

			public bool IsReusable
			{
				get { return false; }
			}

			public void ProcessRequest(HttpContext context)
			{
				m_handler.ProcessRequest(context);
			}

			public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
			{
				return m_handler.BeginProcessRequest(context, cb, extraData);
			}

			public void EndProcessRequest(IAsyncResult result)
			{
				m_handler.EndProcessRequest(result);
			}
		}
	}
}
