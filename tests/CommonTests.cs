/*
 * Tests the shared common helpers, one area per test, using small inputs and exact expected
 * values. Tests that change process-wide network settings put the previous connection limit and
 * default proxy back. The HTTP tests run against a local TestServer whose handler writes each
 * response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using calbelor.common;
using calbelor.common.EnumExtensions;
using calbelor.common.EnumeratorExtensions;
using calbelor.common.INotifyPropertyChangedExtensions;
using calbelor.common.ObjectExtensions;
using calbelor.common.UIUtils;
using calbelor.common.WebClientExtensions;
using Xunit;

namespace welrilin.tests
{
    public class CommonTests
    {
        /// <summary>
        /// Builds (key, value) tuples from alternating string and int arguments, so Pairs("a", 1,
        /// "b", 2) gives [(a,1),(b,2)] and Pairs() gives an empty list; an odd count or a wrong
        /// type throws on the index or the cast.
        /// </summary>
        static List<Tuple<string, int>> Pairs(params object[] kv)
        {
            var ret = new List<Tuple<string, int>>();
            for (int i = 0; i < kv.Length; i += 2) ret.Add(Tuple.Create((string)kv[i], (int)kv[i + 1]));
            return ret;
        }

        [Fact]
        public void DiffEdit_FindsInsertsDeletesAndUpdates()
        {
            // Going from a=1,b=2,c=3 to a=1,b=5,d=4, d is new, c is gone, b has changed and a is
            // unchanged, so a appears in none of the results.
            var from = Pairs("a", 1, "b", 2, "c", 3);
            var to = Pairs("a", 1, "b", 5, "d", 4);

            var diff = new DiffEdit<string, int>(from, to, true);
            Assert.Equal(Pairs("d", 4), diff.GetInserts());
            Assert.Equal(new[] { "c" }, diff.GetDeletes());
            Assert.Equal(Pairs("b", 5), diff.GetUpdates());

            // without updates a changed value is deleted and inserted again
            var noUpd = new DiffEdit<string, int>(from, to, false);
            Assert.Equal(Pairs("b", 5, "d", 4), noUpd.GetInserts());
            Assert.Equal(new[] { "b", "c" }, noUpd.GetDeletes());
            Assert.Empty(noUpd.GetUpdates());
        }

        [Fact]
        public void DiffEdit_RepeatedKeysThrow()
        {
            // A key repeated in either list throws a plain Exception; Assert.Throws requires that
            // exact type, so a subclass would fail this test.
            Assert.Throws<Exception>(() => new DiffEdit<string, int>(Pairs("a", 1, "a", 2), Pairs(), true));
            Assert.Throws<Exception>(() => new DiffEdit<string, int>(Pairs(), Pairs("a", 1, "a", 2), true));
        }

        [Fact]
        public void EnumerableHelpers()
        {
            var seen = new List<string>();
            // ForEach passes the index before the item, starting at 0.
            new[] { "x", "y" }.ForEach((i, s) => seen.Add(i + s));
            Assert.Equal(new[] { "0x", "1y" }, seen);

            // Median sorts first: with an even count it averages the two middle values, so 1,2,3,4
            // gives (2+3)/2 = 2.5; with an odd count it takes the middle value, 3 of 1,3,5; an
            // empty array throws.
            Assert.Equal(2.5, new[] { 4.0, 1, 3, 2 }.Median());
            Assert.Equal(3.0, new[] { 5.0, 1, 3 }.Median());
            Assert.Throws<InvalidOperationException>(() => new double[0].Median());

            // Two nulls compare equal by default, but passing false as the second argument makes
            // them unequal.
            Assert.True(((int[])null).SequenceEqualNullable(null));
            Assert.False(((int[])null).SequenceEqualNullable(null, false));
            // Arrays of different lengths are unequal in either order, even when one is a prefix
            // of the other.
            Assert.False(new[] { 1, 2 }.SequenceEqualNullable(new[] { 1, 2, 3 }));
            Assert.False(new[] { 1, 2, 3 }.SequenceEqualNullable(new[] { 1, 2 }));
            Assert.True(new[] { 1, 2 }.SequenceEqualNullable(new[] { 1, 2 }));
            Assert.True(((string)null).EqualsNullable(null));
            Assert.False("a".EqualsNullable(null));

            // HasValues is false for null and for an empty array; with a predicate it asks whether
            // any element matches, so 2 > 1 holds but nothing exceeds 2.
            Assert.False(((int[])null).HasValues());
            Assert.False(new int[0].HasValues());
            Assert.True(new[] { 1, 2 }.HasValues(x => x > 1));
            Assert.False(new[] { 1, 2 }.HasValues(x => x > 2));

            var batches = new List<List<int>>();
            // BulkProcess hands out batches of at most 2 in order, with a short last batch (1,2
            // then 3); a batch size of 0 throws.
            new[] { 1, 2, 3 }.BulkProcess(2, batches.Add);
            Assert.Equal(new[] { new List<int> { 1, 2 }, new List<int> { 3 } }, batches);
            Assert.Throws<ArgumentOutOfRangeException>(() => new[] { 1 }.BulkProcess(0, b => { }));
        }

        /// <summary>
        /// Both classes have Name, Count differs in type (int versus long), Items exists only in
        /// Src and Title only in Dst, which exercises each copy rule.
        /// </summary>
        public class Src { public string Name { get; set; } public int Count { get; set; } public List<int> Items { get; set; } }
        public class Dst { public string Name { get; set; } public long Count { get; set; } public string Title { get; set; } }

        [Fact]
        public void CopyPropertySDCloneAndJson()
        {
            var src = new Src { Name = "n", Count = 3, Items = new List<int> { 1, 2 } };

            // Only same-named properties of the same type are copied; the rest keep their
            // defaults.
            var d = src.CopyProperty<Dst>();
            Assert.Equal("n", d.Name);
            Assert.Equal(0, d.Count); // int is not copied to long

            // the converter renames, and null skips
            var renamed = src.CopyProperty<Dst>(n => n == "Name" ? "Title" : null);
            Assert.Equal("n", renamed.Title);
            // Name stays null because the converter sent the source Name to Title and mapped every
            // other property to null.
            Assert.Null(renamed.Name);

            // Copying into an existing object fills the matching properties and leaves Title,
            // which Src lacks, untouched.
            var target = new Dst { Title = "keep" };
            target.CopyProperty(src);
            Assert.Equal("n", target.Name);
            Assert.Equal("keep", target.Title);

            // SDClone gives a deep copy: both the clone and its Items list are new objects with
            // the same JSON, and a null source gives null.
            var clone = src.SDClone();
            Assert.NotSame(src, clone);
            Assert.NotSame(src.Items, clone.Items);
            Assert.Equal(src.ToJSONString(), clone.ToJSONString());
            Assert.Null(((Src)null).SDClone());

            var back = "{\"Name\":\"j\",\"Count\":7}".FromJSONString<Src>();
            Assert.Equal(7, back.Count);

            // The writer must be flushed and the stream rewound before reading, or FromJSON would
            // see no data.
            var ms = new MemoryStream();
            var sw = new StreamWriter(ms);
            src.ToJSON(sw);
            sw.Flush();
            ms.Position = 0;
            Assert.Equal(src.Items, CopyUtil.FromJSON<Src>(new StreamReader(ms)).Items);

            Assert.False(((object)null).IsNotNull());
            Assert.True(src.IsNotNull());
        }

        /// <summary>
        /// Red has a Description attribute, Blue has none and 7 matches no member; the last two
        /// both give null.
        /// </summary>
        enum Color { [Description("赤")] Red, Blue }

        [Fact]
        public void GetDescription_ReadsTheAttribute()
        {
            Assert.Equal("赤", Color.Red.GetDescription());
            Assert.Null(Color.Blue.GetDescription());
            Assert.Null(((Color)7).GetDescription());
        }

        class Notifier : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            private int _value;
            /// <summary>
            /// SetProperty stores v and raises PropertyChanged with the given name only when the
            /// value differs, and it returns whether the value changed.
            /// </summary>
            public bool Set(int v) => this.SetProperty(PropertyChanged, ref _value, v, "Value");
            public int Value => _value;
        }

        [Fact]
        public void ChangeNotification()
        {
            var n = new Notifier();
            var names = new List<string>();
            n.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            Assert.True(n.Set(5));
            Assert.False(n.Set(5));
            Assert.Equal(5, n.Value);
            Assert.Equal(new[] { "Value" }, names);

            var p = new ComboBoxKeyValuePair<int, string>(1, "one");
            var changed = new List<string>();
            p.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            // Assigning the value it already has raises nothing, while a new Key raises "Key".
            p.Value = "one";
            p.Key = 2;
            Assert.Equal(new[] { "Key" }, changed);
            // ToString gives the value, and equality compares both key and value.
            Assert.Equal("one", p.ToString());
            Assert.Equal(new ComboBoxKeyValuePair<int, string>(2, "one"), p);
            Assert.NotEqual(new ComboBoxKeyValuePair<int, string>(2, "two"), p);
        }

        [Fact]
        public void UnsignedIntString_ParsesComparesAndOrders()
        {
            var u = new UnsignedIntString();
            var events = new List<string>();
            u.PropertyChanged += (s, e) => events.Add(e.PropertyName);
            // The value is trimmed and a leading + is accepted, so IntValue is 12. "-5" and "abc"
            // are rejected and leave "12", so only the first and last assignments raise Value and
            // IntValue. "" clears IntValue to null.
            u.Value = " +12 ";
            Assert.Equal(12, u.IntValue);
            u.Value = "-5";
            u.Value = "abc";
            Assert.Equal("12", u.Value);
            u.Value = "";
            Assert.Null(u.IntValue);
            Assert.Equal(new[] { "Value", "IntValue", "Value", "IntValue" }, events);

            // The int and string constructors give equal objects, 0 differs from null, and a
            // negative int throws.
            Assert.Equal(new UnsignedIntString(3), new UnsignedIntString("3"));
            Assert.NotEqual(new UnsignedIntString(0), new UnsignedIntString((int?)null));
            Assert.Throws<ArgumentOutOfRangeException>(() => new UnsignedIntString(-1));

            // Ordering puts null first and then numbers by value; each item converts to int? for
            // the check.
            var sorted = new[] { new UnsignedIntString(7), new UnsignedIntString((int?)null), new UnsignedIntString(3) }.OrderBy(x => x).ToList();
            Assert.Equal(new int?[] { null, 3, 7 }, sorted.Select(x => (int?)x));
        }

        [Fact]
        public void AppendTag_WrapsTheContent()
        {
            // AppendTag writes the opening tag, lets the callback append the content, writes the
            // closing tag, and returns the builder.
            var sb = XamlUtil.AppendTag(new StringBuilder("a"), "Bold", s => s.Append("x"));
            Assert.Equal("a<Bold>x</Bold>", sb.ToString());
        }

        [Fact]
        public void GZipWebClient_SendsUserAgentAndReadsGzip()
        {
            // The handler answers /slow after 3 seconds with an empty response. Every other path
            // gets a gzip body that echoes the request's Accept-Encoding and User-Agent.
            using (var server = new TestServer(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath == "/slow") { Thread.Sleep(3000); return; }
                var text = ctx.Request.Headers["Accept-Encoding"] + "|" + ctx.Request.UserAgent;
                ctx.Response.AddHeader("Content-Encoding", "gzip");
                using (var gz = new GZipStream(ctx.Response.OutputStream, CompressionMode.Compress))
                {
                    var b = Encoding.UTF8.GetBytes(text);
                    gz.Write(b, 0, b.Length);
                }
            }))
            {
                using (var wc = new GZipWebClient { UserAgent = "tester" })
                {
                    // The echo starting with gzip shows the client asked for compression, and
                    // reading "|tester" as plain text shows the client decompressed the body.
                    var got = wc.DownloadString(server.Url);
                    Assert.StartsWith("gzip", got);
                    Assert.EndsWith("|tester", got);
                }
                // A 500 ms request timeout against the 3-second handler must end as a WebException
                // with status Timeout.
                using (var wc = new GZipWebClient { RequestTimeout = 500 })
                {
                    var ex = Assert.Throws<WebException>(() => wc.DownloadString(server.Url + "slow"));
                    Assert.Equal(WebExceptionStatus.Timeout, ex.Status);
                }
            }
        }

        [Fact]
        public void WebClientExtensions_SettingsAndErrors()
        {
            // UpdateSecuritySetting must at least enable TLS 1.2 on ServicePointManager, which is
            // process-wide.
            WebClientExtensions.UpdateSecuritySetting();
            Assert.True(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));

            // SetConnectionLimit returns the previous limit, which is used here to restore it; a
            // limit of 0 throws.
            var prev = WebClientExtensions.SetConnectionLimit(5);
            Assert.Equal(5, WebClientExtensions.GetConnectionLimit());
            WebClientExtensions.SetConnectionLimit(prev);
            Assert.Throws<ArgumentOutOfRangeException>(() => WebClientExtensions.SetConnectionLimit(0));

            // The default proxy is process-wide, so it is saved and put back; SetDefaultProxy with
            // false and this proxy installs the given proxy and returns it.
            var old = WebRequest.DefaultWebProxy;
            var proxy = new WebProxy("127.0.0.1", 9);
            Assert.Same(proxy, WebClientExtensions.SetDefaultProxy(false, proxy, null));
            Assert.Same(proxy, WebRequest.DefaultWebProxy);
            WebRequest.DefaultWebProxy = old;

            // A 404 response still carries a body, so the extensions read both the status and the
            // text from the WebException; an exception with no response gives a null status.
            using (var server = new TestServer(ctx => TestServer.Write(ctx, "missing", 404)))
            using (var wc = new WebClient())
            {
                var ex = Assert.Throws<WebException>(() => wc.DownloadString(server.Url));
                Assert.Equal(HttpStatusCode.NotFound, ex.GetErrorStatus());
                Assert.Equal("missing", ex.GetErrorResponseAsString());
            }
            Assert.Null(new WebException("x").GetErrorStatus());
        }

        [Fact]
        public void IsSingleRun_SecondHolderWaitsForRelease()
        {
            // A fresh GUID name keeps separate runs and other tests from sharing the mutex.
            var name = "welrilin.tests." + Guid.NewGuid().ToString("N");
            var first = calbelor.common.AppUtils.AppUtils.IsSingleRun(name, 1, 100, false);
            Assert.NotNull(first);

            // A mutex is owned by a thread and is reentrant for that thread, so the rival attempt
            // must run on a separate long-running thread; its 2 tries of 50 ms fail while first
            // holds the mutex.
            Mutex OtherThread() => Task.Factory.StartNew(() => calbelor.common.AppUtils.AppUtils.IsSingleRun(name, 2, 50, false), TaskCreationOptions.LongRunning).Result;
            Assert.Null(OtherThread());

            // Once the owner releases and closes it, the other thread can take it.
            first.ReleaseMutex();
            first.Close();
            Assert.NotNull(OtherThread());
        }
    }
}
