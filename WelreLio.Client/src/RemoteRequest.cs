/*
 * Gathers one backend call through chained With* calls (resource path, JSON-encoded parameters,
 * files, streams) and turns it into a signed HttpRequestMessage. Url and GetHttpContent both read
 * RequestType: for Get, parameters go into the query string and the body is empty; otherwise they
 * go into a JSON or multipart body. GetHttpRequestMessageAsync hashes that body and hands the
 * hash, URL, SessionId and a timestamp to ApiRequestMetaData.Encrypt, so SessionId must be set
 * before that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using WelreLio.Client.Data;
using WelreLio.Core;
using Newtonsoft.Json;

namespace WelreLio.Client
{
	public class RemoteRequest
	{
		private readonly string baseUrl;
		public Guid SessionId { get; set; }
		private readonly string resource;
		public RemoteRequestType RequestType { get; private set; }
		private readonly Dictionary<string, string> parameters = new();
		private readonly List<Tuple<string, byte[], int>> files = new();
		private readonly Dictionary<string, Stream> streams = new();

		public RemoteRequest(string baseUrl, string methodName, RemoteRequestType requestType)
		{
			this.baseUrl = baseUrl;
			resource = methodName;
			RequestType = requestType;
		}

		public RemoteRequest WithParameter(string key, object value)
		{
			// Each value is stored as its JSON text, so the string ab is kept with its quotes as
			// "ab". A repeated key replaces the earlier value.
			parameters[key] = JsonConvert.SerializeObject(value);
			return this;
		}

		public RemoteRequest WithParameter(string key, object value, JsonSerializerSettings settings)
		{
			parameters[key] = JsonConvert.SerializeObject(value, settings);
			return this;
		}

		public RemoteRequest WithFile(string fileName, byte[] buffer, int length)
		{
			// Adding any file forces a POST multipart body, even if the request was built as Get.
			// Only the first length bytes of buffer are sent.
			RequestType = RemoteRequestType.Post;

			files.Add(new Tuple<string, byte[], int>(fileName, buffer, length));
			return this;
		}

		public RemoteRequest WithStream(string fileName, Stream stream)
		{
			RequestType = RemoteRequestType.Post;

			// Dictionary.Add throws ArgumentException if the same file name is added twice.
			streams.Add(fileName, stream);
			return this;
		}

		public async Task<HttpRequestMessage> GetHttpRequestMessageAsync(BackendPlatformInfo backendPlatformInfo, bool continueOnCapturedContext)
		{
			// The HTTP method is POST whatever RequestType says; RequestType only decides where
			// the parameters travel.
			var httpMethod = HttpMethod.Post;
			var request = new HttpRequestMessage(httpMethod, Url);
			request.Content = GetHttpContent();

			string md5;
			using (var md5Provider = System.Security.Cryptography.MD5.Create())
			{
				var stream = await request.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext);
				md5Provider.ComputeHash(stream);
				// The hash bytes become lowercase hex with the dashes removed, e.g. bytes 0xAB
				// 0x0C give ab0c. The stream is rewound afterwards so the same content can still
				// be sent.
				md5 = BitConverter.ToString(md5Provider.Hash).ToLower().Replace("-", "");
				stream.Position = 0;
			}

			var requestTimeUtc = DateTimeOffset.UtcNow;

			var authHeader = ApiRequestMetaData.Encrypt(
				backendPlatformInfo,
				httpMethod.ToString().ToUpper(),
				new Uri(Url),
				SessionId,
				requestTimeUtc,
				md5);

			// The Date header carries the same instant that was passed to Encrypt.
			request.Headers.Date = requestTimeUtc;
			request.Headers.Authorization = new AuthenticationHeaderValue("TB1", authHeader);

			return request;
		}

		public string Url
		{
			get
			{
				var url = string.Join("/", baseUrl.TrimEnd('/'), resource.Trim('/'));

				if (RequestType == RemoteRequestType.Get && parameters.Count > 0)
					url += "?" + string.Join("&", parameters.Select(p => p.Key + "=" + WebUtility.UrlEncode(p.Value)));

				return url;
			}
		}

		private HttpContent GetHttpContent()
		{
			if (RequestType != RemoteRequestType.Get)
			{
				if (files.Count > 0 || streams.Count > 0)
				{
					var formDataContent = new MultipartFormDataContent();
					foreach (var parameter in parameters)
					{
						formDataContent.Add(new StringContent(parameter.Value), "\"" + parameter.Key + "\"");
					}
					foreach (var file in files)
					{
						var byteContent = new ByteArrayContent(file.Item2, 0, file.Item3);
						byteContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
						{
							FileName = " " + file.Item1
						};
						byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
						formDataContent.Add(byteContent);
					}
					foreach (var stream in streams)
					{
						var byteContent = new StreamContent(stream.Value);
						byteContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
						{
							FileName = " " + stream.Key
						};
						byteContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
						formDataContent.Add(byteContent);
					}
					return formDataContent;
				}

				if (parameters.Count > 0)
				{
					// With no files or streams, the parameters become one JSON object whose values
					// are themselves JSON text, e.g. {"id":"5"}.
					return new StringContent(JsonConvert.SerializeObject(parameters));
				}
			}

			return new StringContent("");
		}
	}
}
