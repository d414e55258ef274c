/*
 * Turns a media page address into a list of downloadable streams, each with its URL, quality
 * label, container type and file size, along with the title, duration and thumbnail.
 * ParseMediaInfo can sign in first through loginProcess, TryLogin, parseOptions and tryGetEmbFlv.
 * Every request shares the CookieContainer in mediaInfo.Cookie.Cookies, so later fetches carry the
 * session. It then extracts an id, rebuilds the page address from it, downloads the page and
 * rejects pages that contain restriction markers. Next it tries the embedded path: parseEmb, then
 * extractMapFromUrl, tryParseMapPc or parseMapPc, and parseMap. If that throws or yields nothing,
 * it falls back to parsePageResponse. Both paths turn numeric itag codes into quality keys with
 * getQualityTypeFromItag and build entries through getQualityInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Text;
using WebProcessor;
using CommonLib;

namespace ParserLib
{
    internal sealed class MediaPageParser : MediaParserBase
    {
        /// <summary>
        /// Maps quality keys to display labels for the page fallback; parsePageResponse keeps only
        /// keys found here. Its six keys are the same strings getQualityTypeFromItag returns for
        /// itags 18, 34, 43, 22, 45 and 37, so keys for 13 and 17 are dropped on that path even
        /// though parseMap accepts them.
        /// </summary>
        private Hashtable qualityLabels;
        public MediaPageParser()
        {
            // Hashtable.Add throws ArgumentException on a repeated key, so the six keys added
            // below must all differ.
            qualityLabels = Hashtable.Synchronized(new Hashtable());
            qualityLabels.Add(StringDecryptor.cr(1915187886), StringDecryptor.cr(1915187891));
            qualityLabels.Add(StringDecryptor.cr(1915187845), StringDecryptor.cr(1915187862));
            qualityLabels.Add(StringDecryptor.cr(1915187865), StringDecryptor.cr(1915186538));
            qualityLabels.Add(StringDecryptor.cr(1915186557), StringDecryptor.cr(1915186510));
            qualityLabels.Add(StringDecryptor.cr(1915186513), StringDecryptor.cr(1915186466));
            qualityLabels.Add(StringDecryptor.cr(1915186485), StringDecryptor.cr(1915186439));
        }

        /// <summary>
        /// Callers see LoginException, NeedLoginException, RegionException or ParsingException for
        /// the known failures; other exceptions from the sign-in and restriction steps are replaced
        /// by a bare Exception without the original message.
        /// </summary>
        public override void ParseMediaInfo(ref MediaInfo mediaInfo)
        {
            // Sign-in runs only when both login and password are non-empty; otherwise the page is
            // fetched with whatever cookies the container already holds.
            if (!string.IsNullOrEmpty(mediaInfo.Login.Login) && !string.IsNullOrEmpty(mediaInfo.Login.Password))
            {
                try
                {
                    loginProcess(ref mediaInfo);
                }
                catch (LoginException)
                {
                    throw new LoginException();
                }
                catch
                {
                    throw new Exception();
                }
            }

            // Unescaping first turns sequences such as %3D into literal characters before the id
            // patterns run against the address.
            mediaInfo.PageUrl = Uri.UnescapeDataString(mediaInfo.PageUrl);
            string Id = null;

            // A throw from tryGetIdFromPageUrl and a null or empty id both end as
            // ParsingException.
            try
            {
                Id = tryGetIdFromPageUrl(mediaInfo.PageUrl);
            }
            catch
            {
                throw new ParsingException();
            }

            if (string.IsNullOrEmpty(Id))
            {
                throw new ParsingException();
            }

            // The address is replaced by a fixed prefix plus the id, so the page fetch and
            // parseEmb, which escapes mediaInfo.PageUrl into its own request, see the same form of
            // address whichever form the caller passed.
            mediaInfo.PageUrl = StringDecryptor.cr(1915186454) + Id;

            string responseSource = null;
            // requestSource takes the container by ref and may replace it; writing it back keeps
            // the session cookies for every following request.
            CookieContainer cookies = mediaInfo.Cookie.Cookies;
            if (!DownloadProcessor.requestSource(mediaInfo.PageUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookies, ref responseSource))
            {
                throw new ParsingException();
            }
            mediaInfo.Cookie.Cookies = cookies;

            // Restriction markers are checked before any parsing, and a match ends the run with
            // NeedLoginException.
            try
            {
                checkForBannedContent(responseSource);
            }
            catch (LoginException)
            {
                throw new LoginException();
            }
            catch (NeedLoginException)
            {
                throw new NeedLoginException();
            }
            catch
            {
                throw new Exception();
            }

            // Any failure in parseEmb is swallowed and only switches to the page fallback; the
            // fallback appends to whatever QualityInfos already holds rather than clearing it.
            bool parsePage = false;
            try
            {
                parseEmb(ref mediaInfo, responseSource, Id);
            }
            catch
            {
                parsePage = true;
            }

            // A parseEmb run that succeeds but adds nothing also falls back, for example when
            // every itag mapped to the default key and was filtered out.
            if (mediaInfo.QualityInfos.Count <= 0)
                parsePage = true;

            if (parsePage)
            {
                parsePageResponse(ref mediaInfo, responseSource, Id);
            }

            // ToArray takes a snapshot, so Remove can run inside the loop without breaking the
            // enumeration.
            foreach (QualityInfo qualityInfo in mediaInfo.QualityInfos.ToArray())
            {
                if (string.IsNullOrEmpty(qualityInfo.MediaUrl))
                {
                    mediaInfo.QualityInfos.Remove(qualityInfo);
                }
                else
                {
                    // If getMediaSize returns false, FileSize keeps its previous value; the entry
                    // stays in the list either way.
                    int fileSize = 0;
                    if (DownloadProcessor.getMediaSize(qualityInfo.MediaUrl, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, mediaInfo.Cookie.Cookies, ref fileSize))
                        qualityInfo.FileSize = fileSize;
                }
            }

            // The run fails only if no entry with a URL survives the filtering above.
            if (mediaInfo.QualityInfos.Count <= 0)
                throw new ParsingException();
        }

        #region Private methods

        /// <summary>
        /// Eight itag codes get their own key string, and any other code returns a default key that
        /// both tryParseUrlMap overloads treat as "skip". For example, itag 18 returns the key also
        /// used in qualityLabels, while itag 5 falls to the default and never enters a table.
        /// </summary>
        private string getQualityTypeFromItag(int itag)
        {
            string qualityType = string.Empty;

            switch (itag)
            {
                case 13:
                    qualityType = StringDecryptor.cr(1915186629);
                    break;
                case 17:
                    qualityType = StringDecryptor.cr(1915186672);
                    break;
                case 22:
                    qualityType = StringDecryptor.cr(1915186557);
                    break;
                case 18:
                    qualityType = StringDecryptor.cr(1915187886);
                    break;
                case 34:
                    qualityType = StringDecryptor.cr(1915187845);
                    break;
                case 43:
                    qualityType = StringDecryptor.cr(1915187865);
                    break;
                case 45:
                    qualityType = StringDecryptor.cr(1915186513);
                    break;
                case 37:
                    qualityType = StringDecryptor.cr(1915186485);
                    break;
                default:
                    qualityType = StringDecryptor.cr(1915186646);
                    break;
            }
            return qualityType;
        }

        /// <summary>
        /// Returns false only for a null or empty source; otherwise it returns true even with zero
        /// matches, leaving an empty table. Group 1 of each match must be digits, because
        /// Convert.ToInt32 throws FormatException otherwise. A repeated itag makes Dictionary.Add
        /// throw. In both cases parsePageResponse rethrows the error as a bare Exception.
        /// </summary>
        private bool tryParseUrlMap(string responseSource, ref Hashtable urlMap)
        {
            if (string.IsNullOrEmpty(responseSource))
                return false;
            urlMap = Hashtable.Synchronized(new Hashtable());
            MatchCollection matchItems = Regex.Matches(responseSource, StringDecryptor.cr(1915186648), RegexOptions.Singleline);
            Dictionary<int, string> baseUrlMap = new Dictionary<int, string>();
            foreach (Match matchItem in matchItems)
            {
                baseUrlMap.Add(Convert.ToInt32(matchItem.Groups[1].ToString()), Uri.UnescapeDataString(matchItem.Groups[2].ToString()));
            }

            // The eight known itags map to distinct keys, so only the default key needs filtering,
            // and each remaining itag contributes one entry.
            foreach (KeyValuePair<int, string> urlMapPair in baseUrlMap)
            {
                if (!urlMap.ContainsKey(getQualityTypeFromItag(urlMapPair.Key)) && (!getQualityTypeFromItag(urlMapPair.Key).Equals(StringDecryptor.cr(1915186646))))
                    urlMap.Add(getQualityTypeFromItag(urlMapPair.Key), urlMapPair.Value);
            }
            return true;
        }

        /// <summary>
        /// Unlike the string overload, the list may repeat an itag: the first entry wins and later
        /// ones are skipped. int.Parse throws on a non-numeric ItagCode, and parseMap turns that
        /// into ParsingException. Returns false for a null or empty list.
        /// </summary>
        private bool tryParseUrlMap(List<StreamEntry> linkItems, ref Hashtable urlMap)
        {
            if (linkItems == null || linkItems.Count <= 0)
                return false;
            urlMap = Hashtable.Synchronized(new Hashtable());
            foreach (StreamEntry linkItem in linkItems)
            {
                if (!urlMap.ContainsKey(getQualityTypeFromItag(int.Parse(linkItem.ItagCode))) && (!getQualityTypeFromItag(int.Parse(linkItem.ItagCode)).Equals(StringDecryptor.cr(1915186646))))
                    urlMap.Add(getQualityTypeFromItag(int.Parse(linkItem.ItagCode)), linkItem.Url);
            }
            return true;
        }

        /// <summary>
        /// Adds one QualityInfo per key in the table, with a display label chosen per key from its
        /// own strings rather than from qualityLabels. The eight branches match the eight
        /// non-default keys getQualityTypeFromItag can return, so every key in the table yields
        /// exactly one entry. Hashtable key order is unspecified, so QualityInfos order does not
        /// follow itag order.
        /// </summary>
        private void parseMap(ref MediaInfo mediaInfo, List<StreamEntry> linkItems)
        {
            try
            {
                Hashtable urlTable = null;
                // An empty list returns without adding anything; the entry count stays at zero,
                // which sends ParseMediaInfo to the page fallback.
                if (!tryParseUrlMap(linkItems, ref urlTable))
                {
                    return;
                }

                if (urlTable == null || urlTable.Count <= 0)
                    return;

                foreach (string Key in urlTable.Keys)
                {
                    if (Key.Equals(StringDecryptor.cr(1915187886)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915188483)));
                    if (Key.Equals(StringDecryptor.cr(1915187845)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915186620)));
                    if (Key.Equals(StringDecryptor.cr(1915187865)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915186562)));
                    if (Key.Equals(StringDecryptor.cr(1915186557)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915186583)));
                    if (Key.Equals(StringDecryptor.cr(1915186513)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915189878)));
                    if (Key.Equals(StringDecryptor.cr(1915186485)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915190887)));
                    if (Key.Equals(StringDecryptor.cr(1915186672)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915186586)));
                    if (Key.Equals(StringDecryptor.cr(1915186629)))
                        mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], StringDecryptor.cr(1915186280)));
                }
            }
            catch
            {
                throw new ParsingException();
            }
        }

        /// <summary>
        /// The parameter named itag receives the quality key, not the numeric code. The container
        /// type is chosen from the key's first three characters. Substring throws
        /// ArgumentOutOfRangeException for a key shorter than three characters. When no prefix
        /// matches, ContainetType keeps its default value.
        /// </summary>
        private QualityInfo getQualityInfo(string itag, string mediaUrl, string qualityType)
        {
            QualityInfo qualityInfo = new QualityInfo();
            qualityInfo.MediaUrl = mediaUrl;
            qualityInfo.QualityType = qualityType;

            string containerKey = itag.Substring(0, 3);
            if (containerKey == StringDecryptor.cr(1915186244))
                qualityInfo.ContainetType = ContainerType.FLV;
            else if (containerKey == StringDecryptor.cr(1915188307))
                qualityInfo.ContainetType = ContainerType.MP4;
            else if (containerKey == StringDecryptor.cr(1915186250))
                qualityInfo.ContainetType = ContainerType.WEBM;
            return qualityInfo;
        }

        /// <summary>
        /// The first pattern found in the page throws NeedLoginException, and no later checks run.
        /// </summary>
        private void checkForBannedContent(string responseSource)
        {
            bool bannedContent = false;
            WebParser.isExpressionExist(responseSource, StringDecryptor.cr(1915186256), ref bannedContent);
            if (bannedContent)
            {
                throw new NeedLoginException();
            }
            WebParser.isExpressionExist(responseSource, StringDecryptor.cr(1915186219), ref bannedContent);
            if (bannedContent)
            {
                throw new NeedLoginException();
            }
            WebParser.isExpressionExist(responseSource, StringDecryptor.cr(1915186186), ref bannedContent);
            if (bannedContent)
            {
                throw new NeedLoginException();
            }
            WebParser.isExpressionExist(responseSource, StringDecryptor.cr(1915186256), ref bannedContent);
            if (bannedContent)
            {
                throw new NeedLoginException();
            }
        }

        /// <summary>
        /// All four patterns are evaluated up front, but precedence follows the if-chain: the first
        /// pattern that succeeds supplies the id from its group 1. Returns null when none match.
        /// </summary>
        private string tryGetIdFromPageUrl(string pageUrl)
        {
            string id = null;
            Match matchWatchStub = Regex.Match(pageUrl, StringDecryptor.cr(1915186391));
            Match matchOtherStub = Regex.Match(pageUrl, StringDecryptor.cr(1915186362));
            Match matchYoutStub = Regex.Match(pageUrl, StringDecryptor.cr(1915187052));
            Match matchYoutStubEmb = Regex.Match(pageUrl, StringDecryptor.cr(1915187013));
            if (matchWatchStub.Success)
            {
                id = matchWatchStub.Groups[1].ToString();
            }
            else if (matchOtherStub.Success)
            {
                id = matchOtherStub.Groups[1].ToString();
            }
            else if (matchYoutStub.Success)
            {
                id = matchYoutStub.Groups[1].ToString();
            }
            else if (matchYoutStubEmb.Success)
            {
                id = matchYoutStubEmb.Groups[1].ToString();
            }
            return id;
        }

        /// <summary>
        /// This is the sign-in sequence: fetch a fixed page, extract the form from it, then post the
        /// form built by parseOptions. Errors from the first fetch propagate. Only failures after
        /// it are caught and turned into false.
        /// </summary>
        public bool TryLogin(string login, string password, ref MediaInfo mediaInfo)
        {
            bool loggedIn = true;
            string Url = StringDecryptor.cr(1915186980);
            string responseSource = null;

            // Unlike createRequest, this request sets no proxy, user agent or redirect policy, so
            // HttpWebRequest defaults apply.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            // A container is created when missing, so this response's cookies and every later
            // sign-in step share one container that stays in mediaInfo.
            if (mediaInfo.Cookie.Cookies == null)
            {
                mediaInfo.Cookie.Cookies = new CookieContainer();
            }

            request.CookieContainer = mediaInfo.Cookie.Cookies;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                StreamReader responseStreamReader = new StreamReader(response.GetResponseStream());
                try
                {
                    responseSource = responseStreamReader.ReadToEnd();
                }
                finally
                {
                    responseStreamReader.Dispose();
                }
                mediaInfo.Cookie.Cookies.Add(response.Cookies);
            }

            try
            {
                // tryGetLoginForm returns an empty string when its pattern fails; parseOptions
                // then finds no inputs and throws, and TryLogin reports false.
                string loginForm = tryGetLoginForm(responseSource);
                parseOptions(login, password, loginForm, Url, ref mediaInfo);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                loggedIn = false;
            }
            return loggedIn;
        }

        /// <summary>
        /// loginForm is only the part of the sign-in page that tryGetLoginForm pulled out, not the
        /// whole page. Every input tag it contains becomes one name/value pair of the form body.
        /// With no input tags postData stays null, TrimEnd then throws, and TryLogin reports
        /// false.
        /// </summary>
        private void parseOptions(string login, string password, string loginForm, string referer, ref MediaInfo mediaInfo)
        {
            // Group 1 supplies the form's target address. When the pattern fails, Url stays null
            // and WebRequest.Create throws, which TryLogin turns into false.
            Match matchUrl = Regex.Match(loginForm, StringDecryptor.cr(1915189539));
            string Url = null;

            if (matchUrl.Success)
            {
                Url = matchUrl.Groups[1].ToString();
            }

            string postData = null;
            MatchCollection inputMatches = Regex.Matches(loginForm, StringDecryptor.cr(1915186755), RegexOptions.Singleline);
            foreach (Match inputMatch in inputMatches)
            {
                string inputTag = inputMatch.Groups[1].ToString();
                Match matchName = Regex.Match(inputTag, StringDecryptor.cr(1915186782), RegexOptions.Singleline);
                string name = matchName.Groups[1].ToString();

                Match matchValue = Regex.Match(inputTag, StringDecryptor.cr(1915186733), RegexOptions.Singleline);
                string value = matchValue.Groups[1].ToString();

                // Each pair is built from the name, a joiner string and the value, then a trailing
                // separator that the TrimEnd after the loop strips from the last pair. Names and
                // values are not URL-encoded.
                postData += name + StringDecryptor.cr(1915189738) + value + StringDecryptor.cr(1915189746);
            }
            postData = postData.TrimEnd('&');
            // String.Replace inserts the login after every occurrence of the marker, so the marker
            // must appear once in the body for the field to be filled once.
            postData = postData.Replace(StringDecryptor.cr(1915186745), StringDecryptor.cr(1915186745) + login);
            postData = postData.Replace(StringDecryptor.cr(1915186698), StringDecryptor.cr(1915186698) + password);

            // Encoding.ASCII replaces any non-ASCII character in the login or password with '?'.
            byte[] bytePostData = Encoding.ASCII.GetBytes(postData);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            if (mediaInfo.Cookie.Cookies == null)
            {
                mediaInfo.Cookie.Cookies = new CookieContainer();
            }

            request.CookieContainer = mediaInfo.Cookie.Cookies;
            // Redirects are disabled so the 302 status and its Location header can be checked
            // below; with auto-redirect the final page's status would be seen instead.
            request.AllowAutoRedirect = false;
            request.UserAgent = StringDecryptor.cr(1915186716);
            request.Accept = StringDecryptor.cr(1915189647);
            request.Method = StringDecryptor.cr(1915189321);
            request.ContentType = StringDecryptor.cr(1915189340);
            request.Referer = referer;
            // ContentLength must be set before GetRequestStream, and it matches the bytes written
            // next.
            request.ContentLength = bytePostData.Length;

            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(bytePostData, 0, bytePostData.Length);

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                mediaInfo.Cookie.Cookies.Add(response.Cookies);

                var readerResponse = new StreamReader(response.GetResponseStream());
                try
                {
                    string responseSource = readerResponse.ReadToEnd();
                    // Sign-in counts as successful only when the body lacks the failure marker,
                    // the status is 302, and tryGetEmbFlv returns true. Each failure throws a bare
                    // Exception for TryLogin to catch.
                    if (responseSource.Contains(StringDecryptor.cr(1915186873)))
                    {
                        throw new Exception();
                    }
                    if (response.StatusCode != HttpStatusCode.Found)
                    {
                        throw new Exception();
                    }
                    if (!tryGetEmbFlv(response.Headers[HttpResponseHeader.Location], ref mediaInfo))
                    {
                        throw new Exception();
                    }
                }
                finally
                {
                    readerResponse.Dispose();
                }
            }
        }

        /// <summary>
        /// Follows the sign-in redirect, pulls a media address out of that page, and requests it
        /// without auto-redirect. When the host lacks a given substring and the status is 302, it
        /// follows the Location once. Returns true only in that case; every step adds its response
        /// cookies to the shared container.
        /// </summary>
        private bool tryGetEmbFlv(string requestUrl, ref MediaInfo mediaInfo)
        {
            bool redirected = false;

            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
            if (mediaInfo.Cookie.Cookies == null)
            {
                mediaInfo.Cookie.Cookies = new CookieContainer();
            }
            webRequest.CookieContainer = mediaInfo.Cookie.Cookies;
            string responseSource = null;

            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                mediaInfo.Cookie.Cookies.Add(webResponse.Cookies);
                StreamReader readerResponse = new StreamReader(webResponse.GetResponseStream());
                try
                {
                    responseSource = readerResponse.ReadToEnd();
                }
                finally
                {
                    readerResponse.Dispose();
                }
            }

            {
                Match matchResponse = Regex.Match(responseSource, StringDecryptor.cr(1915186840));
                string mediaUrl = null;
                if (matchResponse.Success)
                {
                    // HtmlDecode turns entities such as &amp; into & before the address is used.
                    // When the pattern fails, mediaUrl stays null, WebRequest.Create throws, and
                    // TryLogin reports false.
                    mediaUrl = HttpUtility.HtmlDecode(matchResponse.Groups[1].ToString());
                }

                webRequest = (HttpWebRequest)WebRequest.Create(mediaUrl);

                if (mediaInfo.Cookie.Cookies == null)
                {
                    mediaInfo.Cookie.Cookies = new CookieContainer();
                }
                webRequest.CookieContainer = mediaInfo.Cookie.Cookies;
                webRequest.AllowAutoRedirect = false;

                {
                    string redirectUrl = string.Empty;

                    using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                    {
                        mediaInfo.Cookie.Cookies.Add(webResponse.Cookies);
                        StreamReader readerResponse = new StreamReader(webResponse.GetResponseStream());

                        try
                        {
                            responseSource = readerResponse.ReadToEnd();

                            if (!new Uri(mediaUrl).Host.Contains(StringDecryptor.cr(1915190306)) && webResponse.StatusCode == HttpStatusCode.Found)
                            {
                                redirectUrl = webResponse.Headers[HttpResponseHeader.Location];
                                redirected = true;
                            }
                        }
                        finally
                        {
                            readerResponse.Dispose();
                        }
                    }

                    // The body of the followed redirect is never read; the request only collects
                    // its cookies.
                    if (redirected)
                    {
                        webRequest = (HttpWebRequest)WebRequest.Create(redirectUrl);

                        if (mediaInfo.Cookie.Cookies == null)
                        {
                            mediaInfo.Cookie.Cookies = new CookieContainer();
                        }

                        webRequest.CookieContainer = mediaInfo.Cookie.Cookies;
                        using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse())
                        {
                            mediaInfo.Cookie.Cookies.Add(webResponse.Cookies);
                        }
                    }
                    return redirected;
                }
            }
        }

        /// <summary>
        /// A failed match yields an empty group 1, so this returns an empty string, never null.
        /// </summary>
        private string tryGetLoginForm(string responseSource)
        {
            Match matchLoginForm = Regex.Match(responseSource, StringDecryptor.cr(1915185482), RegexOptions.Singleline);
            return matchLoginForm.Groups[1].ToString();
        }

        /// <summary>
        /// TryLogin hands the login and password to parseOptions, which writes them into the form
        /// fields. A false result throws LoginException.
        /// </summary>
        private void loginProcess(ref MediaInfo mediaInfo)
        {
            if (!TryLogin(mediaInfo.Login.Login, mediaInfo.Login.Password, ref mediaInfo))
                throw new LoginException();
        }

        /// <summary>
        /// Fetches goodRequest through DownloadProcessor and throws LoginException if that fails.
        /// It extracts a media address, unescaped with UnescapeDataString rather than HtmlDecode,
        /// and requests it through createRequest, so the proxy settings apply. Returns true only
        /// when a 302 from a host lacking the substring was observed.
        /// </summary>
        private bool redirectEmbProcess(string goodRequest, ref MediaInfo mediaInfo)
        {
            bool redirected = false;

            string responseSource = null;
            CookieContainer cookies = mediaInfo.Cookie.Cookies;
            if (!DownloadProcessor.requestSource(goodRequest, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookies, ref responseSource))
            {
                throw new LoginException();
            }
            mediaInfo.Cookie.Cookies = cookies;
            Match matchRedirectUrl = Regex.Match(responseSource, StringDecryptor.cr(1915186840));
            string mediaUrl = null;
            if (matchRedirectUrl.Success)
            {
                mediaUrl = Uri.UnescapeDataString(matchRedirectUrl.Groups[1].ToString());
            }

            HttpWebRequest webRequest = createRequest(mediaUrl, mediaInfo);
            webRequest.AllowAutoRedirect = true;

            string redirectUrl = string.Empty;

            using (HttpWebResponse webResponse = createResponse(webRequest, ref mediaInfo))
            {
                StreamReader readerResponse = new StreamReader(webResponse.GetResponseStream());

                try
                {
                    responseSource = readerResponse.ReadToEnd();

                    if (!new Uri(mediaUrl).Host.Contains(StringDecryptor.cr(1915190306)) && webResponse.StatusCode == HttpStatusCode.Found)
                    {
                        redirectUrl = webResponse.Headers[HttpResponseHeader.Location];
                        redirected = true;
                    }
                }
                finally
                {
                    readerResponse.Dispose();
                }
            }

            if (redirected)
            {
                webRequest = createRequest(mediaUrl, mediaInfo);

                // The empty block only disposes the response; createResponse has already stored
                // its cookies.
                using (HttpWebResponse webResponse = createResponse(webRequest, ref mediaInfo))
                {
                }
            }
            return redirected;
        }

        /// <summary>
        /// Requires mediaInfo.Cookie.Cookies to be non-null, because response cookies are added to
        /// it. The caller owns the returned response and must dispose it.
        /// </summary>
        private HttpWebResponse createResponse(HttpWebRequest webRequest, ref MediaInfo mediaInfo)
        {
            HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
            mediaInfo.Cookie.Cookies.Add(webResponse.Cookies);
            return webResponse;
        }

        /// <summary>
        /// Setting Proxy to null when no proxy is given bypasses any system default proxy.
        /// Credentials are attached only when both proxy login and password are set. Cookies are
        /// attached only if a container exists.
        /// </summary>
        private HttpWebRequest createRequest(string requestUrl, MediaInfo mediaInfo)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(requestUrl);
            webRequest.AllowAutoRedirect = true;
            webRequest.UserAgent = StringDecryptor.cr(1915189754);
            webRequest.Accept = StringDecryptor.cr(1915189647);

            if (!string.IsNullOrEmpty(mediaInfo.Proxy.ProxyUrl))
            {
                webRequest.Proxy = new WebProxy(mediaInfo.Proxy.ProxyUrl);
                if (!string.IsNullOrEmpty(mediaInfo.Proxy.ProxyLogin) && !string.IsNullOrEmpty(mediaInfo.Proxy.ProxyPassword))
                {
                    webRequest.Proxy.Credentials = new NetworkCredential(mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword);
                }
            }
            else
            {
                webRequest.Proxy = null;
            }

            if (mediaInfo.Cookie.Cookies != null)
            {
                webRequest.CookieContainer = mediaInfo.Cookie.Cookies;
            }

            return webRequest;
        }

        /// <summary>
        /// Group 1 of the token pattern is empty when the page lacks it, and the request is still
        /// sent with an empty value. The format string gets three escaped values: the id, the
        /// rebuilt page address and that token. A failed fetch, an empty body or the error marker
        /// each throw ParsingException before any parsing.
        /// </summary>
        private void parseEmb(ref MediaInfo mediaInfo, string pageSource, string Id)
        {
            Match matchSts = Regex.Match(pageSource, StringDecryptor.cr(1915185468));
            string sts = matchSts.Groups[1].ToString();

            string embRequest = string.Format(StringDecryptor.cr(1915185432), Uri.EscapeDataString(Id), Uri.EscapeDataString(mediaInfo.PageUrl), Uri.EscapeDataString(sts));
            string embSource = null;
            CookieContainer cookies = mediaInfo.Cookie.Cookies;
            if (!DownloadProcessor.requestSource(embRequest, mediaInfo.Proxy.ProxyUrl, mediaInfo.Proxy.ProxyLogin, mediaInfo.Proxy.ProxyPassword, null, ref cookies, ref embSource))
            {
                throw new ParsingException();
            }
            mediaInfo.Cookie.Cookies = cookies;

            if (string.IsNullOrEmpty(embSource))
            {
                throw new ParsingException();
            }

            if (embSource.Contains(StringDecryptor.cr(1915185540)))
            {
                throw new ParsingException();
            }

            try
            {
                parseEmbTitleDur(ref mediaInfo, embSource);

                string mapText = extractMapFromUrl(embSource);

                List<StreamEntry> linkItems = new List<StreamEntry>();
                // tryParseMapPc runs first, and parseMapPc runs only when it finds no match. If
                // neither matches, the list stays empty and parseMap adds nothing.
                if (!tryParseMapPc(mapText, linkItems))
                    parseMapPc(mapText, linkItems);
                parseMap(ref mediaInfo, linkItems);
            }
            catch (ParsingException)
            {
                throw new ParsingException();
            }
            catch
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Returns an empty string when the pattern fails. Unescaping happens once here, so
        /// parseMapPc unescapes each entry's URL a second time.
        /// </summary>
        private static string extractMapFromUrl(string embSource)
        {
            Match matchUrlStream = Regex.Match(embSource, StringDecryptor.cr(1915185554), RegexOptions.Singleline);
            return Uri.UnescapeDataString(matchUrlStream.Groups[1].ToString());
        }

        /// <summary>
        /// Group layout: 1 itag, 2 URL, 3 label, 4 container, 5 suffix, 6 quality. Each URL is
        /// unescaped, then the suffix is appended after a joiner string. Returns false on zero
        /// matches.
        /// </summary>
        private bool parseMapPc(string embSource, List<StreamEntry> linkItems)
        {
            MatchCollection matchItems = Regex.Matches(embSource, StringDecryptor.cr(1915185274), RegexOptions.Singleline);
            if (matchItems.Count == 0)
                return false;

            StreamEntry linkItem = null;
            foreach (Match matchItem in matchItems)
            {
                linkItem = new StreamEntry();
                linkItem.Url = matchItem.Groups[2].ToString();
                linkItem.Quality = matchItem.Groups[6].ToString();
                linkItem.Container = matchItem.Groups[4].ToString();
                linkItem.Label = matchItem.Groups[3].ToString();
                linkItem.ItagCode = matchItem.Groups[1].ToString();
                linkItem.Suffix = matchItem.Groups[5].ToString();

                linkItem.Url = Uri.UnescapeDataString(linkItem.Url);
                linkItem.Url = linkItem.Url + StringDecryptor.cr(1915185170) + linkItem.Suffix;
                linkItems.Add(linkItem);
            }
            return true;
        }

        /// <summary>
        /// Uses a different group layout from parseMapPc: 1 URL, 2 quality, 3 container, 4 label, 5
        /// itag. URLs are kept exactly as matched, with no unescaping or suffix, and Suffix stays
        /// null.
        /// </summary>
        private bool tryParseMapPc(string embSource, List<StreamEntry> linkItems)
        {
            MatchCollection matchItems = Regex.Matches(embSource, StringDecryptor.cr(1915185376), RegexOptions.Singleline);
            if (matchItems.Count == 0)
                return false;

            foreach (Match matchItem in matchItems)
            {
                linkItems.Add(new StreamEntry()
                {
                    Url = matchItem.Groups[1].ToString(),
                    Quality = matchItem.Groups[2].ToString(),
                    Container = matchItem.Groups[3].ToString(),
                    Label = matchItem.Groups[4].ToString(),
                    ItagCode = matchItem.Groups[5].ToString()
                });
            }
            return true;
        }

        /// <summary>
        /// The title is tried with three marker pairs in turn, and only a missing title is fatal.
        /// Duration and thumbnail are optional.
        /// </summary>
        private void parseEmbTitleDur(ref MediaInfo mediaInfo, string embSource)
        {
            string title = null;
            if (!WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915185321), StringDecryptor.cr(1915189746), ref title))
                if (!WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915185321), null, ref title))
                    WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915191270), StringDecryptor.cr(1915191272), ref title);
            if (string.IsNullOrEmpty(title))
                throw new ParsingException();

            // The converted title is written back into the same variable through ref.
            HexProcessor.fromUTF8toString(title, ref title);
            mediaInfo.Title = title;

            string duration = null;
            WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915185339), StringDecryptor.cr(1915189746), ref duration);

            if (!string.IsNullOrEmpty(duration))
            {
                // Convert.ToInt32 throws FormatException on a non-numeric duration. parseEmb turns
                // that into a bare Exception, and ParseMediaInfo then falls back to the page.
                mediaInfo.Duration = Convert.ToInt32(duration);
            }

            string jpg = null;
            WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915185298), StringDecryptor.cr(1915189746), ref jpg);
            if (string.IsNullOrEmpty(jpg))
            {
                WebParser.getHtmlElement(embSource, StringDecryptor.cr(1915185298), null, ref jpg);
            }

            if (!string.IsNullOrEmpty(jpg))
            {
                HexProcessor.fromUTF8toString(jpg, ref jpg);
                mediaInfo.ThumbUrl = jpg;
            }
        }

        /// <summary>
        /// The stream text is taken from the page with two marker pairs in turn. If both fail, the
        /// page's unavailability message decides the error. No message gives NeedLoginException, a
        /// message matching the region pattern gives RegionException, and any other message gives
        /// ParsingException. All three are thrown before the try, so they keep their types.
        /// </summary>
        private void parsePageResponse(ref MediaInfo mediaInfo, string pageSource, string Id)
        {
            string source = null;
            string unavailableError = null;

            if (!WebParser.getHtmlElement(pageSource, StringDecryptor.cr(1915186028), StringDecryptor.cr(1915186040), ref source))
                if (!WebParser.getHtmlElement(pageSource, StringDecryptor.cr(1915186010), StringDecryptor.cr(1915185978), ref source))
                {
                    if (!WebParser.getHtmlElement(pageSource, StringDecryptor.cr(1915186151), StringDecryptor.cr(1915186113), ref unavailableError))
                    {
                        throw new NeedLoginException();
                    }
                    bool isRegionError = false;
                    WebParser.isExpressionExist(unavailableError, StringDecryptor.cr(1915186130), ref isRegionError);
                    if (isRegionError)
                        throw new RegionException();
                    throw new ParsingException();
                }

            try
            {
                // Runs before the map parse and overwrites Title, Duration and ThumbUrl, replacing
                // any values parseEmb set earlier.
                tryParseVideoData(ref mediaInfo, Id);

                Hashtable urlTable = null;
                // tryParseUrlMap returns true even for an empty table; ParseMediaInfo's final
                // count check catches the case where nothing was added.
                if (tryParseUrlMap(source, ref urlTable))
                    foreach (string Key in urlTable.Keys)
                        if (qualityLabels.ContainsKey(Key))
                            mediaInfo.QualityInfos.Add(getQualityInfo(Key, (string)urlTable[Key], (string)qualityLabels[Key]));
            }
            catch (ParsingException)
            {
                throw new ParsingException();
            }
            catch
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// videoData is a fixed prefix followed by the id, and it is the input both WebParser calls
        /// parse.
        /// </summary>
        private void tryParseVideoData(ref MediaInfo mediaInfo, string Id)
        {
            string videoData = StringDecryptor.cr(1915186136) + Id;

            List<string> tagsTitle = new List<string>();
            tagsTitle.Add(StringDecryptor.cr(1915186057));
            Hashtable valuesTitle = new Hashtable();

            if (!WebParser.parseXmlValues(videoData, tagsTitle, ref valuesTitle))
            {
                throw new ParsingException();
            }

            // If the title key is absent, the indexer returns null and ToString throws
            // NullReferenceException, which parsePageResponse rethrows as a bare Exception.
            mediaInfo.Title = valuesTitle[StringDecryptor.cr(1915186057)].ToString();

            List<string> tagDuration = new List<string>();
            tagDuration.Add(StringDecryptor.cr(1915186077));
            Hashtable values = new Hashtable();

            if (WebParser.parseXML(videoData, StringDecryptor.cr(1915185775), tagDuration, ref values))
            {
                // A missing duration key is skipped.
                if (!string.IsNullOrEmpty((string)values[StringDecryptor.cr(1915186077)]))
                    mediaInfo.Duration = Convert.ToInt32(values[StringDecryptor.cr(1915186077)]);
            }

            // The thumbnail address is always built from the id, whatever the earlier parsing
            // found.
            mediaInfo.ThumbUrl = StringDecryptor.cr(1915185789) + Id + StringDecryptor.cr(1915185759);
        }

        #endregion

        /// <summary>
        /// Plain holder filled by tryParseMapPc or parseMapPc and read by tryParseUrlMap. ItagCode
        /// must hold digits for int.Parse, and Suffix is set only by parseMapPc.
        /// </summary>
        public sealed class StreamEntry
        {
            public string Url;
            public string Quality;
            public string Container;
            public string Label;
            public string ItagCode;
            public string Suffix;
        }
    }
}
