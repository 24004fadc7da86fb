using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace milaVan.Tests
{
	// Drives pages as a browser does: keeps the session cookie and posts a form back with its hidden fields
	public class Browser
	{
		readonly string Site;
		readonly CookieContainer Cookies = new CookieContainer();
		public int Status;
		public string Location;
		public string Body = "";

		public Browser(string site)
		{
			Site = site;
		}

		public Browser Get(string path)
		{
			return Send(path, null);
		}

		// Posts the last page's form: its hidden fields, then name, value pairs (a button: its name and its value)
		public Browser Post(string path, params string[] fields)
		{
			StringBuilder form = new StringBuilder();
			List<string> all = new List<string>();
			// Matches only hidden inputs written as type, then name, then value. The value is
			// HTML-decoded here because it is URL-encoded below.
			foreach (Match m in Regex.Matches(Body, "<input type=\"hidden\" name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\""))
				all.AddRange(new[] { m.Groups[1].Value, HttpUtility.HtmlDecode(m.Groups[2].Value) });
			all.AddRange(fields);
			// The fields must come in name, value pairs; an odd count throws on all[i + 1].
			for (int i = 0; i < all.Count; i += 2)
				form.Append((i > 0 ? "&" : "") + HttpUtility.UrlEncode(all[i]) + "=" + HttpUtility.UrlEncode(all[i + 1]));
			return Send(path, form.ToString());
		}

		// The name of the submit button whose name contains the text
		public string Button(string part)
		{
			// part goes into the pattern unescaped, so regex characters in it take effect; with no
			// match the result is "".
			return Regex.Match(Body, "name=\"([^\"]*" + part + "[^\"]*)\"").Groups[1].Value;
		}

		Browser Send(string path, string form)
		{
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Site + path);
			req.CookieContainer = Cookies;
			// Redirects are not followed, so tests can check the 302 and its Location.
			req.AllowAutoRedirect = false;
			if (form != null)
			{
				req.Method = "POST";
				req.ContentType = "application/x-www-form-urlencoded";
				byte[] b = Encoding.UTF8.GetBytes(form);
				req.GetRequestStream().Write(b, 0, b.Length);
			}
			HttpWebResponse res;
			try
			{
				res = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException e)
			{
				// Error statuses arrive as a WebException carrying the response, which is read
				// like any other; only failures without a response are rethrown.
				if (e.Response == null) throw;
				res = (HttpWebResponse)e.Response;
			}
			Status = (int)res.StatusCode;
			Location = res.Headers["Location"];
			using (StreamReader r = new StreamReader(res.GetResponseStream())) Body = r.ReadToEnd();
			res.Close();
			return this;
		}
	}
}
