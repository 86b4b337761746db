/*
 * Fetches the current weather for the configured coordinates, validates it, and keeps one cached
 * reading. Read chooses between the cache, a deferred retry and a new request. A request goes
 * through the injectable transport, which by default is Download; Download passes the bytes to
 * DecodeBody, and Parse then builds the result. The cached reading, its coordinate key, the last
 * attempt time and the last failure are shared fields, and Read resets them together before each
 * new request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace ExplorateurPlus {
 public sealed class ClockWeatherClient {
  /// <summary>
  /// 2,097,152 bytes. It caps the raw download, the decompressed body and the JSON length the
  /// serializer accepts.
  /// </summary>
  const int BodyLimit=2097152;
  readonly Func<Uri,CancellationToken,Task<string>>get;
  ClockWeatherData cached; string cachedKey; DateTime attemptedUtc; Exception lastFailure;
  public ClockWeatherClient(Func<Uri,CancellationToken,Task<string>> transport=null){get=transport??Download;}
  /// <summary>
  /// Rounds both coordinates to two decimals in invariant culture, so 48.8566 and 2.3522 give
  /// "48.86,2.35" and nearby positions share one cache entry. Both values must be set, because
  /// .Value on a null coordinate throws.
  /// </summary>
  public static string Key(ClockOptions opts){return opts.WeatherLatitude.Value.ToString("0.00",CultureInfo.InvariantCulture)+","+opts.WeatherLongitude.Value.ToString("0.00",CultureInfo.InvariantCulture);}
  /// <summary>
  /// The forecast service; the EXPLORATEURPLUS_WEATHER_URL environment variable points it elsewhere,
  /// such as a stand-in on this machine.
  /// </summary>
  public static string Service{get{string setting=Environment.GetEnvironmentVariable("EXPLORATEURPLUS_WEATHER_URL");return String.IsNullOrWhiteSpace(setting)?"https://api.open-meteo.com/v1/forecast":setting.Trim();}}
  /// <summary>
  /// Reuses Key's rounded strings, so the request always matches the cache key. It asks for
  /// Celsius, km/h and Unix timestamps, which Parse later insists on.
  /// </summary>
  public static Uri Url(ClockOptions opts){string[] c=Key(opts).Split(',');return new Uri(Service+"?latitude="+c[0]+"&longitude="+c[1]+"&current=temperature_2m,apparent_temperature,relative_humidity_2m,weather_code,wind_speed_10m,is_day&temperature_unit=celsius&wind_speed_unit=kmh&timezone=GMT&timeformat=unixtime&forecast_days=1");}
  /// <summary>
  /// Returns the reading only for the same key and only while it is under 15 minutes old by the
  /// system clock, and never fetches. Unlike Read, it does not check WeatherEnabled.
  /// </summary>
  public ClockWeatherData Cached(ClockOptions opts){if(!opts.HasWeatherCity||cachedKey!=Key(opts)||cached==null||DateTime.UtcNow-cached.FetchedUtc>=TimeSpan.FromMinutes(15.0))return null;return cached;}
  public async Task<ClockWeatherData> Read(ClockOptions opts,CancellationToken token,DateTime utc){
   token.ThrowIfCancellationRequested();if(!opts.WeatherEnabled||!opts.HasWeatherCity)return null;
   // The 15-minute freshness test uses the caller's utc, not the system clock.
   string key=Key(opts);if(cachedKey==key&&cached!=null&&utc-cached.FetchedUtc<TimeSpan.FromMinutes(15.0))return cached;
   // Within one minute of the last attempt for these coordinates, no request is sent. A recorded
   // failure is rethrown wrapped; otherwise cached is returned, which is null while an earlier
   // attempt is still running.
   if(cachedKey==key&&utc-attemptedUtc<TimeSpan.FromMinutes(1.0)){if(lastFailure!=null)throw new IOException("Weather retry deferred.",lastFailure);return cached;}
   // The slot is claimed before awaiting, so a concurrent same-key call lands in the one-minute
   // rule instead of sending a duplicate request.
   cachedKey=key;cached=null;lastFailure=null;attemptedUtc=utc;
   // The result is stored only if no other call has changed cachedKey meanwhile, but it is
   // returned either way. On cancellation attemptedUtc is reset so the next call retries at once;
   // any other error is kept and rethrown for a minute.
   try{string body=await get(Url(opts),token);ClockWeatherData data=Parse(body,utc);token.ThrowIfCancellationRequested();if(cachedKey==key)cached=data;return data;}
   catch(Exception ex){if(cachedKey==key){if(token.IsCancellationRequested)attemptedUtc=DateTime.MinValue;else lastFailure=ex;}throw;}
  }
  static double Number(Dictionary<string,object> values,string name,double min,double max){
   object value;double result;
   // A value passes only if its invariant string parses as a finite number within [min,max]. A
   // missing, null, NaN, infinite or out-of-range value raises the same Data error naming the
   // field.
   if(!values.TryGetValue(name,out value)||value==null||!double.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out result)||double.IsNaN(result)||double.IsInfinity(result)||result<min||result>max)
    throw new ClockWeatherException("Data","Incomplete weather data: "+name,0);
   return result;
  }
  public static ClockWeatherData Parse(string text,DateTime utc){
   var root=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=BodyLimit}.DeserializeObject(text) as Dictionary<string,object>;
   if(root==null||!root.ContainsKey("current")||!root.ContainsKey("current_units"))throw new ClockWeatherException("Data","Missing weather data.",0);
   var now=root["current"] as Dictionary<string,object>;var units=root["current_units"] as Dictionary<string,object>;
   // The unit strings must match "°C" and "km/h" exactly, so figures in other units are rejected
   // rather than misread.
   if(now==null||units==null||!units.ContainsKey("temperature_2m")||Convert.ToString(units["temperature_2m"])!="°C"||!units.ContainsKey("wind_speed_10m")||Convert.ToString(units["wind_speed_10m"])!="km/h")
    throw new ClockWeatherException("Units","Unexpected weather units.",0);
   DateTime valid=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(Number(now,"time",0.0,4102444800.0));
   // The observation may be up to 3 hours older or 1 hour newer than utc, so utc 12:00 accepts
   // 09:00 through 13:00.
   if(utc-valid>TimeSpan.FromHours(3.0)||valid-utc>TimeSpan.FromHours(1.0))throw new ClockWeatherException("Stale","Outdated weather data.",0);
   // Humidity and code are truncated by the int cast. IsDay is true only for exactly 1.
   return new ClockWeatherData{FetchedUtc=utc,ValidUtc=valid,TemperatureC=Number(now,"temperature_2m",-100,70),ApparentC=Number(now,"apparent_temperature",-120,90),WindKmh=Number(now,"wind_speed_10m",0,500),Humidity=(int)Number(now,"relative_humidity_2m",0,100),Code=(int)Number(now,"weather_code",0,99),IsDay=Number(now,"is_day",0,1)==1.0};
  }
  internal static string DecodeBody(byte[] body,string encoding,CancellationToken token){
   if(body.Length>BodyLimit)throw new ClockWeatherException("Data","Response too large.",0);
   encoding=(encoding??"").Trim().ToLowerInvariant();
   byte[] decoded;
   try{
    if(encoding==""||encoding=="identity"){decoded=body;}
    else{
     // A zlib wrapper is recognised when the first byte has method 8 and the first two bytes, read
     // big-endian, divide by 31. For example, 0x78 0x9C gives 30876, which is 31 × 996. Raw
     // deflate skips the wrapper handling.
     int offset=0,length=body.Length;bool zlib=encoding=="deflate"&&body.Length>=2&&(body[0]&15)==8&&(((body[0]<<8)+body[1])%31==0);
     if(encoding!="gzip"&&encoding!="deflate")throw new InvalidDataException("Unsupported compression.");
     if(zlib){
      // A window nibble above 7 or a set preset-dictionary bit is rejected. The 2-byte header and
      // 4-byte trailer are stripped so DeflateStream sees raw deflate.
      if(body.Length<6||(body[0]>>4)>7||(body[1]&32)!=0)throw new InvalidDataException("Invalid zlib wrapper.");
      offset=2;length-=6;
     }
     using(var source=new MemoryStream(body,offset,length))
     using(Stream raw=encoding=="gzip"?(Stream)new GZipStream(source,CompressionMode.Decompress):new DeflateStream(source,CompressionMode.Decompress))
     using(var output=new MemoryStream()){
      byte[] buffer=new byte[8192];int count;
      while((count=raw.Read(buffer,0,buffer.Length))>0){
       token.ThrowIfCancellationRequested();
       // The running total is checked before each write, so a small body cannot expand past the
       // limit.
       if(output.Length+count>BodyLimit)throw new InvalidDataException("Expanded response too large.");
       output.Write(buffer,0,count);
      }
      decoded=output.ToArray();
     }
     if(zlib){
      // Adler-32 over the output: a starts at 1 and adds each byte, b adds each a, both taken mod
      // 65521. The result is compared with the big-endian trailer.
      uint adler=1,sum=0;foreach(byte value in decoded){adler=(adler+value)%65521;sum=(sum+adler)%65521;}
      int p=body.Length;uint checksum=((uint)body[p-4]<<24)|((uint)body[p-3]<<16)|((uint)body[p-2]<<8)|body[p-1];
      if(((sum<<16)|adler)!=checksum)throw new InvalidDataException("Invalid zlib checksum.");
     }
    }
    token.ThrowIfCancellationRequested();
    // The strict decoder throws on invalid UTF-8, which the catch below turns into a Compression
    // error.
    return new UTF8Encoding(false,true).GetString(decoded);
   }catch(OperationCanceledException){throw;}catch(Exception ex){if(ex is InvalidDataException||ex is IOException||ex is DecoderFallbackException)throw new ClockWeatherException("Compression","Invalid compressed weather response.",0);throw;}
  }
  static async Task<string> Download(Uri uri,CancellationToken token){
   ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
   var request=(HttpWebRequest)WebRequest.Create(uri);
   // Redirects and automatic decompression are off and only gzip is requested. DecodeBody deals
   // with whatever Content-Encoding actually arrives.
   request.AllowAutoRedirect=false;request.AutomaticDecompression=DecompressionMethods.None;request.Headers[HttpRequestHeader.AcceptEncoding]="gzip";request.UserAgent="Browser++/"+ApplicationVersion.Current+" (desktop weather clock)";
   using(var linked=CancellationTokenSource.CreateLinkedTokenSource(token)){
    // There is a ten-second overall limit. The registration below aborts the request when it
    // fires, because GetResponseAsync takes no token.
    linked.CancelAfter(TimeSpan.FromSeconds(10.0));
    try{
     using(linked.Token.Register(request.Abort))
     using(var response=(HttpWebResponse)await request.GetResponseAsync()){
      // Any status other than 200, including other 2xx codes, becomes an Http error carrying that
      // code.
      if(response.StatusCode!=HttpStatusCode.OK)throw new ClockWeatherException("Http","Weather service unavailable.",(int)response.StatusCode);
      using(var stream=response.GetResponseStream())
      using(var raw=new MemoryStream()){
       byte[] chunk=new byte[8192];int count;
       while((count=await stream.ReadAsync(chunk,0,chunk.Length,linked.Token))>0){
        if(raw.Length+count>BodyLimit)throw new ClockWeatherException("Data","Response too large.",0);
        raw.Write(chunk,0,count);
       }
       return DecodeBody(raw.ToArray(),response.ContentEncoding,linked.Token);
      }
     }
    }catch(Exception ex){
     // The caller's cancellation is tested first, so a firing linked token can then only mean the
     // timeout. An error response is disposed and reported with its status, and anything else,
     // including ClockWeatherException, propagates unchanged.
     if(token.IsCancellationRequested)throw new OperationCanceledException(token);
     if(linked.IsCancellationRequested)throw new TimeoutException("Weather request timed out.",ex);
     var web=ex as WebException;if(web!=null&&web.Response!=null)using(var response=web.Response){var http=response as HttpWebResponse;if(http!=null)throw new ClockWeatherException("Http","Weather service HTTP error.",(int)http.StatusCode);}
     throw;
    }
   }
  }
 }
}
