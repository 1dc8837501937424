/*
 * Drives the site over plain HTTP the way a browser would. Each step reads a page, pulls its form
 * fields and links out with regular expressions, posts them back with a chosen button, and checks
 * the redirect target or the page text. Get and Location assert the expected status first, so a
 * failing step reports the server's page text rather than a later parse error. The scraping
 * depends on the markup: form inputs use double-quoted attributes, while home-page links use
 * single-quoted classes and hrefs. NewHireFlow's steps must run in order, because each one changes
 * the site's state for the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace Tests
{
    /// <summary>The new-hire flow over HTTP against the site that scripts/site.sh starts, as a browser walks it.</summary>
    public class SiteTests
    {
        /// <summary>
        /// The port comes from NORTETOR_PORT when it is set, else 8080, and the host is always the
        /// loopback address.
        /// </summary>
        static readonly string Site = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("NORTETOR_PORT") ?? "8080");
        /// <summary>
        /// Redirects are not followed, so each step can assert the 302 itself and read where the
        /// site sends the browser.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Site), Timeout = TimeSpan.FromMinutes(3) };

        string Get(string path)
        {
            HttpResponseMessage response = client.GetAsync(path).Result;
            string page = response.Content.ReadAsStringAsync().Result;
            // A non-200 status fails with the page text, each tag and whitespace run replaced by a
            // space, so the message shows the server's error.
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + ": " + Regex.Replace(page, "<[^>]*>|\\s+", " "));
            return page;
        }

        HttpResponseMessage Post(string path, IEnumerable<KeyValuePair<string, string>> fields)
        {
            // .Result blocks, so requests run one at a time in step order.
            return client.PostAsync(path, new FormUrlEncodedContent(fields)).Result;
        }

        /// <summary>Posts the page back with its hidden and text fields, the changed values and the clicked button.</summary>
        HttpResponseMessage PostBack(string path, string page, string button, params string[] values)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // The match runs from the first <form to the last </form>, and only hidden and text
            // inputs are kept. Submit buttons are skipped, so just the clicked one is sent. If a
            // name repeats, the later input overwrites the earlier one.
            foreach (Match input in Regex.Matches(Regex.Match(page, "<form.*</form>", RegexOptions.Singleline).Value, "<input ([^>]*type=\"(?:hidden|text)\"[^>]*)>"))
                fields[Attribute(input.Value, "name")] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? "");
            // values is read as name/value pairs; for example, ("txtComments", "ok") replaces that
            // field.
            for (int i = 0; i < values.Length; i += 2) fields[values[i]] = values[i + 1];
            // The button is found by its exact value, with its name read from just before it.
            fields[Regex.Match(page, "<input type=\"submit\" name=\"([^\"]*)\" value=\"" + button + "\"").Groups[1].Value] = button;
            return Post(path, fields);
        }

        static string Attribute(string tag, string name)
        {
            // The leading space stops a longer attribute ending in the same word, such as
            // "username", from matching "name".
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        static string Location(HttpResponseMessage response)
        {
            Assert.True(response.StatusCode == HttpStatusCode.Found, Regex.Replace(response.Content.ReadAsStringAsync().Result, "<[^>]*>|\\s+", " "));
            // The target is URL-decoded, so error text compares as plain words and the braces
            // around the list id appear literally.
            return HttpUtility.UrlDecode(response.Headers.Location.OriginalString);
        }

        static string Link(string home, string kind, int index)
        {
            // index picks the nth link of that class in page order. HTML-decoding turns &amp; back
            // into &.
            return HttpUtility.HtmlDecode(Regex.Matches(home, "class='" + kind + "' href='([^']*)'")[index].Groups[1].Value);
        }

        [Fact]
        public void AnUnknownTemplateGoesToTheErrorPage()
        {
            string list = Regex.Match(Get("/"), "Associate.aspx\\?List=([^']*)'").Groups[1].Value;
            string query = "?List=" + list + "&ID=1&TemplateId=11111111-2222-3333-4444-555555555555&Source=/";
            // The expected text is the runtime's own message for a null argument named
            // association, so it matches whatever wording the runtime uses.
            string message = new ArgumentNullException("association").Message;
            // Both start pages get the same query. Each must redirect to the error page with that
            // text and then show it HTML-encoded.
            foreach (string[] page in new[] { new[] { "/_layouts/StartWorkflow.aspx", "Start" }, new[] { "/_layouts/StartWebPart.aspx", "Go" } })
            {
                HttpResponseMessage response = PostBack(page[0] + query, Get(page[0] + query), page[1]);
                Assert.Equal("/_layouts/Error.aspx?ErrorText=" + message, Location(response));
                Assert.Contains(HttpUtility.HtmlEncode(message), Get(response.Headers.Location.OriginalString));
            }
        }

        [Fact]
        public void NewHireFlow()
        {
            // login is used for the Completed task and deferred for the Deferred one.
            string home = Get("/"), login = Directory.NewName("nh"), deferred = Directory.NewName("nh");
            // Split('\'')[1] keeps the URL between the quotes of the first matching action.
            string associate = HttpUtility.HtmlDecode(Regex.Match(home, "action='([^']*Associate.aspx[^']*)'").Value.Split('\'')[1]);
            // This takes the text between the first and second '=' as the list id.
            string list = associate.Split('=')[1];
            // Hidden inputs in either quote style, later posted as the host form that opens the
            // association page.
            List<KeyValuePair<string, string>> host = Regex.Matches(home, "<input type=.hidden. name=.([^'\"]*). value=.([^'\"]*). ?/>").Cast<Match>()
                .Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();

            // 1. The association form: the e-mail box, then the association, then the stored address.
            string page = Post(associate, host).Content.ReadAsStringAsync().Result;
            Assert.Contains("txtEmailDestination", page);
            // Associating redirects to the settings page, with the list id in braces once decoded.
            Assert.Equal(Site + "/_layouts/WrkSetng.aspx?List={" + list + "}", Location(PostBack(associate, page, "Associate", "txtEmailDestination", "hr@demo.prirevo.com")));
            Assert.Contains("hr@demo.prirevo.com", Get("/_layouts/WrkSetng.aspx?List=%7B" + list + "%7D"));
            // Opening the form again shows the stored address already filled in.
            Assert.Contains("value=\"hr@demo.prirevo.com\"", Post(associate, host).Content.ReadAsStringAsync().Result);
            // A request without the web's form digest makes no association.
            string fields = string.Join("&", host.Where(f => f.Key != "__REQUESTDIGEST" && f.Key != "WorkflowName").Select(f => f.Key + "=" + f.Value));
            // The same fields go as a GET without the digest, under a distinctive workflow name.
            // Only that name's absence below is checked, not the status.
            client.GetAsync(associate + "&" + fields + "&WorkflowName=Unasked&GuidAssoc=" + Guid.NewGuid()).Result.Dispose();
            Assert.DoesNotContain("Unasked", Get("/_layouts/WrkSetng.aspx?List=%7B" + list + "%7D"));

            // 2. Starting on the first form goes back to Source, a second start to the error page.
            home = Get("/");
            string start = Link(home, "StartWorkflow", 0);
            Assert.Equal("/", Location(PostBack(start, Get(start), "Start")));
            // A second start while the first run is active must fail.
            HttpResponseMessage response = PostBack(start, Get(start), "Start");
            Assert.StartsWith("/_layouts/Error.aspx?ErrorText=", Location(response));
            Assert.Contains("already running", Get(response.Headers.Location.OriginalString));
            // Index 1 is the second web-part link on the home page.
            string webPart = Link(home, "StartWebPart", 1);
            Assert.Equal("/", Location(PostBack(webPart, Get(webPart), "Go")));

            // 3. The tasks: names shown; Completed and Deferred save and go back; the workflow goes on to the account.
            home = Get("/");
            string task = Link(home, "task", 0);
            page = Get(task);
            foreach (string name in new[] { "Ann", "Marie", "Lee" }) Assert.Contains("value=\"" + name + "\"", page);
            Assert.Equal("/", Location(PostBack(task, page, "Completed", "txtLoginName", login, "txtEmailAddress", login + "@demo.prirevo.com", "txtComments", "ok")));
            // After the first task is completed, the next task is again the first link.
            task = Link(Get("/"), "task", 0);
            Assert.Equal("/", Location(PostBack(task, Get(task), "Deferred", "txtLoginName", deferred, "txtEmailAddress", deferred + "@demo.prirevo.com")));

            home = Get("/");
            Assert.Contains("Ann Lee: login '" + login + "', e-mail '" + login + "@demo.prirevo.com'", home);
            Assert.Contains("Bob Ray: login '" + deferred + "'", home);
            // No task links remain once both outcomes are saved.
            Assert.Empty(Regex.Matches(home, "class='task'"));
            // The completed hire's login must now be found in the directory.
            using (NorteTor.LDAP ldap = new NorteTor.LDAP(Directory.Server, Directory.Admin, Directory.AdminPassword))
                Assert.NotNull(ldap.FindUser(Directory.Users, login));
            // The log path runs four directories up from the test output folder.
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.run/site.log"));
            Assert.Contains("mail sent: to 'hr@demo.prirevo.com' subject 'Final Email'", log);

            // Once the run has ended it starts again; a Source on another host goes to the web instead.
            start = start.Replace("Source=/", "Source=http://elsewhere.example/");
            // A Source on another host redirects to the site root instead.
            Assert.Equal(Site, Location(PostBack(start, Get(start), "Start")));

            // With no task named, no hire's name is filled in, yet both buttons still redirect: to
            // Source when one is given, otherwise to the site.
            page = Get("/_layouts/NorteTor/TaskEdit.aspx?Source=/");
            Assert.DoesNotContain("value=\"Ann\"", page);
            Assert.Equal("/", Location(PostBack("/_layouts/NorteTor/TaskEdit.aspx?Source=/", page, "Completed", "txtLoginName", "nobody")));
            Assert.Equal(Site, Location(PostBack("/_layouts/NorteTor/TaskEdit.aspx", Get("/_layouts/NorteTor/TaskEdit.aspx"), "Deferred")));

            // 4. The association web part creates an association, and with GuidAssoc updates it.
            string add = HttpUtility.HtmlDecode(Regex.Match(home, "href='(/_layouts/AssociationWebPart.aspx[^']*)'").Groups[1].Value);
            Assert.Equal(Site + "/_layouts/WrkSetng.aspx?List={" + list + "}", Location(PostBack(add, Get(add), "Go")));
            // The new association's id is read as the 36-character GUID printed after its title.
            string id = Regex.Match(Get("/_layouts/WrkSetng.aspx?List=" + list), @"New Hire \(web part\) ([0-9a-f-]{36})").Groups[1].Value;
            string update = add + "&GuidAssoc=" + id;
            Assert.Equal(Site + "/_layouts/WrkSetng.aspx?List={" + list + "}", Location(PostBack(update, Get(update), "Go")));
            // Exactly one entry shows that the GuidAssoc post replaced the association rather than
            // adding a second.
            Assert.Single(Regex.Matches(Get("/_layouts/WrkSetng.aspx?List=" + list), @"New Hire \(web part\)"));
            Assert.Contains("association saved: New Hire (web part)", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.run/site.log")));
        }
    }
}
