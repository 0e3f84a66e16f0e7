/*
 * Embeds an explicitly rendered reCAPTCHA widget in a component and checks its token on the
 * server. Configure must run first, because Initialize throws if either key is null, and both keys
 * are static, so every instance shares them. After the first render, the component loads the
 * scripts and polls until the helper script is ready. It then passes a .NET reference and its div
 * id to render_recaptcha. JavaScript callbacks record success or expiry, and VerifyCaptchaAsync
 * later posts the stored token with the secret key for verification.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Venus.Controls;

public class ReCaptchaControl : VenusComponentBase
{
	/// <summary>
	/// An action which should execute after a valid recaptcha response. 
	/// </summary>
	[Parameter]
	public Action OnCaptchaSuccess { get; set; }

	/// <summary>
	/// An action which should execute after a valid recaptcha response expires.
	/// </summary>
	[Parameter]
	public Action OnCaptchaExpired { get; set; }

	/// <summary>
	/// Configures the recaptcha with a <paramref name="siteKey"/> and a <paramref name="secretKey"/>.
	/// </summary>
	public static void Configure(string siteKey, string secretKey)
	{
		_siteKey = siteKey;
		_secretKey = secretKey;
	}
	
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		__builder.OpenElement(0, "div");
		// A per-instance GUID id lets render_recaptcha target this control's own container when
		// several controls are on one page.
		__builder.AddAttribute(1, "id", _reCaptchaId);
		__builder.CloseElement();
	}

	[Inject]
	private IJSRuntime JS { get; set; }

	private readonly string _reCaptchaId = Guid.NewGuid().ToString();
	private           bool                      _isCaptchaSuccess;
	private static string _siteKey;
	private static string _secretKey;
	private string _reCaptchaResponse = "";

	protected override void Initialize()
	{
		if (_siteKey == null || _secretKey == null)
		{
			throw new Exception("Call ReCaptchaControl.Configure with non-null values before attempting to use");
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (firstRender)
		{
			await JS.InvokeVoidAsync("loadScript", "https://www.google.com/recaptcha/api.js?render=explicit", true, true);
			await JS.InvokeVoidAsync("loadScript", "./_content/Venus/js/re-captcha.js", false, false);

			bool isLoaded = false;
			// render_recaptcha lives in the helper script, so it is called only after
			// isScriptLoaded returns true, with a 250 ms pause between checks.
			while (!isLoaded)
			{
				isLoaded = await JS.InvokeAsync<bool>("isScriptLoaded", "./_content/Venus/js/re-captcha.js");
				
				if (!isLoaded)
				{
					await Task.Delay(250);
				}
			}

			await JS.InvokeVoidAsync("render_recaptcha", DotNetObjectReference.Create(this), _reCaptchaId, _siteKey);
		}
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void CallbackOnReCaptchaSuccess(string response)
	{
		// The token is kept for VerifyCaptchaAsync to send later.
		_reCaptchaResponse = response;
		_isCaptchaSuccess = true;
		OnCaptchaSuccess?.Invoke();
	}

	[JSInvokable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public void CallbackOnReCaptchaExpired()
	{
		// The old token stays stored, but with the flag cleared VerifyCaptchaAsync returns false
		// without sending it.
		_isCaptchaSuccess = false;
		OnCaptchaExpired?.Invoke();
	}

	[DataContract]
	internal sealed class VerificationResponse
	{
		[DataMember(Name = "success")]
		public bool Success { get; set; }

		[DataMember(Name = "challange_ts")]
		public DateTime ChallangeTimestamp { get; set; }

		[DataMember(Name = "hostname")]
		public string Hostname { get; set; }

		[DataMember(Name = "error-codes")]
		public string[] ErrorCodes { get; set; }
	}

	private async Task<VerificationResponse> GetVerificationResponseAsync(string verificationString)
	{
		FormUrlEncodedContent content = new(new List<KeyValuePair<string, string>>
		{
			new("secret", _secretKey),
			new("response", verificationString)
		});

		HttpClient         httpClient         = new();
		HttpResponseMessage httpResponseMessage = await httpClient.PostAsync("https://www.google.com/recaptcha/api/siteverify", content);
		// A non-success HTTP status throws here instead of producing a failed
		// VerificationResponse.
		httpResponseMessage.EnsureSuccessStatusCode();

		return await httpResponseMessage.Content.ReadAsAsync<VerificationResponse>();
	}

	public async Task<Tuple<bool, string[]>> VerifyCaptchaAsync()
	{
		// Results are (false, null) with no current success, (true, null) when the service
		// confirms, and otherwise false with the service's error codes.
		if (!_isCaptchaSuccess)
		{
			return new Tuple<bool, string[]>(false, null);
		}

		var result = await GetVerificationResponseAsync(_reCaptchaResponse);
		if (result.Success)
		{
			return new Tuple<bool, string[]>(true, null);
		}

		return new Tuple<bool, string[]>(false, result.ErrorCodes);
	}
}
