/*
 * HTTP client for the translation server, covering three kinds of call: translating text lines,
 * translating screenshots, and translating recorded speech. It also covers the signup-bonus and
 * billing/subscription routes. Every public method builds a request body and hands it to
 * CallAsync, which allows one retry, 750 ms later, on timeouts, network errors and 5xx statuses.
 * CallOnceAsync makes sure the session's id token is fresh: it refreshes under a one-slot
 * semaphore, persists the session, and signs the user out when the refresh token is rejected. It
 * then resolves the route and sends the request with a Bearer header. Error statuses become
 * ServerException kinds through ParseError, while a successful body comes back as a cloned
 * JsonElement. The public methods deserialize that element into private payload classes and copy
 * it into public response types, filling in defaults for missing fields. The HttpClient and the
 * warmup throttle are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Fenvoria.Auth;

using SkiaSharp;

namespace Fenvoria.Translation
{
    /// <summary>
    /// Fenvoria Server HTTP client. Each public method maps to one server route.
    ///
    /// All requests carry 'Authorization: Bearer &lt;idToken&gt;'. The id token is taken
    /// from the current session just before dispatch and refreshed in-line when it's
    /// near expiry.
    /// </summary>
    public sealed class FenvoriaServerClient
    {
        // Cap input image to a ~1080p pixel area and send JPEG q85 to keep uploads small;
        // too-aggressive downscale destroys the small text the translation model needs.
        private const int MaxImagePixelArea = 2_073_600; // 1920 * 1080
        /// <summary>
        /// JPEG quality passed to SKImage.Encode in TranslateImageAsync; it is also echoed in the
        /// encode log line.
        /// </summary>
        private const int JpegQuality = 85;

        /// <summary>
        /// Base URL of the Fenvoria Server deployment.
        /// Override with FENVORIA_API_BASE="http://localhost:3000" for dev-server testing.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("FENVORIA_API_BASE")
            ?? "https://translate-server.example";

        /// <summary>
        /// Sends a background HEAD request to BaseUrl on the shared HttpClient, so a pooled
        /// connection is already open for later calls. It returns at once and never throws. Calls
        /// within 30 seconds of the last accepted one are dropped.
        /// </summary>
        public static void WarmupConnectionFireAndForget()
        {
            // Wall-clock ticks compared against the last accepted warmup. Because _lastWarmupTicks
            // starts at 0, the very first call always passes the cooldown check.
            long now = DateTime.UtcNow.Ticks;
            long prev = Interlocked.Read(ref _lastWarmupTicks);
            // Cooldown gate. With a warmup accepted at t=0, a call at t=10s returns here, and a
            // call at t=31s goes on to the compare-exchange.
            if (now - prev < WarmupCooldownTicks) return;
            // Only the caller whose compare-exchange swaps prev for now goes ahead. Concurrent
            // callers that read the same prev lose the swap and return, so one burst starts at
            // most one warmup.
            if (Interlocked.CompareExchange(ref _lastWarmupTicks, now, prev) != prev) return;

            // The task is discarded on purpose by the caller, and its body catches every
            // exception, so nothing faults unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, BaseUrl);
                    // An 8-second cap of its own, shorter than the client's 45-second Timeout, so
                    // a slow server does not hold a warmup task for long.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    // ResponseHeadersRead lets the call finish once headers arrive, without
                    // buffering a body. Any status code counts as a completed warmup.
                    using var resp = await Http.SendAsync(
                        req,
                        HttpCompletionOption.ResponseHeadersRead,
                        cts.Token).ConfigureAwait(false);
                    Logging.Log.Info($"Connection warmup ok: HTTP {(int)resp.StatusCode}");
                }
                catch (Exception ex)
                {
                    // Failures are only logged at Info level; a failed warmup has no effect on
                    // later requests.
                    Logging.Log.Info($"Connection warmup skipped: {ex.Message}");
                }
            });
        }


        /// <summary>
        /// Tick stamp of the last accepted warmup. It is read with Interlocked.Read and swapped
        /// with CompareExchange so the 64-bit value stays consistent across threads.
        /// </summary>
        private static long _lastWarmupTicks;
        /// <summary>
        /// 30 seconds expressed in ticks (300,000,000).
        /// </summary>
        private const long WarmupCooldownTicks = 30L * TimeSpan.TicksPerSecond;

        // Function name → HTTP method and path. Unknown names are POSTed to /api/<name>.
        private static readonly Dictionary<string, (string method, string path)> RouteMap = new()
        {
            ["translate"]                  = ("POST", "/api/translate"),
            ["translateImage"]             = ("POST", "/api/translate-image"),
            ["translateVoice"]             = ("POST", "/api/translate-voice"),
            ["claimSignupBonus"]           = ("POST", "/api/claim-signup-bonus"),
            ["createCheckout"]             = ("POST", "/api/billing/checkout"),
            ["getCustomerPortal"]          = ("POST", "/api/billing/portal"),
            ["getMySubscription"]          = ("GET",  "/api/billing/subscription"),
            ["cancelMySubscription"]       = ("POST", "/api/billing/subscription/cancel"),
            ["resumeMySubscription"]       = ("POST", "/api/billing/subscription/resume"),
            ["changePlan"]                 = ("POST", "/api/billing/subscription/change"),
        };

        // Maps a client model id to the server's model enum; null for unknown ids.
        public static string? ServerModelEnum(string? modelId) => modelId switch
        {
            "gemini-3.5-flash" => "Gemini3Flash",
            "gemini-3.1-flash-lite" => "Gemini3FlashLite",
            _ => null,
        };

        // One shared HttpClient for the whole app, preferring HTTP/2 and falling back
        // to lower versions when the endpoint doesn't support it.
        private static readonly HttpClient Http = new(new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            EnableMultipleHttp2Connections = true,
            KeepAlivePingDelay = TimeSpan.FromSeconds(60),
            KeepAlivePingTimeout = TimeSpan.FromSeconds(20),
            KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always,
        })
        {
            // Covers the whole SendAsync, including buffering the response body. When it expires
            // the call surfaces as TaskCanceledException, which CallOnceAsync turns into a
            // "Timeout" ServerException that CallAsync retries once.
            Timeout = TimeSpan.FromSeconds(45),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
        };

        /// <summary>
        /// Shared by request serialization and response deserialization. Dictionary bodies keep
        /// their keys exactly as written, because PropertyNamingPolicy does not rename dictionary
        /// keys, and the payload classes pin their names with JsonPropertyName.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Used only by CallOnceAsync to refresh a stale session.
        /// </summary>
        private readonly FirebaseAuthClient _firebase;
        /// <summary>
        /// Read at the start of every request attempt, so a session replaced between calls is
        /// picked up. A null result means no one is signed in.
        /// </summary>
        private readonly Func<AuthStore.Session?> _getSession;
        /// <summary>
        /// Called with the same session object right after a successful refresh.
        /// </summary>
        private readonly Action<AuthStore.Session> _persistSession;
        /// <summary>
        /// Called when a refresh token is rejected or the server answers 401, before
        /// NotAuthenticatedException is thrown.
        /// </summary>
        private readonly Action _onSignedOut;

        // Single-flight refresh: concurrent callers hitting a near-expiry session share
        // one FirebaseAuthClient.RefreshAsync.
        private readonly SemaphoreSlim _refreshGate = new(1, 1);

        /// <summary>
        /// Any null dependency throws ArgumentNullException here, so the delegates never need null
        /// checks later.
        /// </summary>
        public FenvoriaServerClient(
            FirebaseAuthClient firebase,
            Func<AuthStore.Session?> getSession,
            Action<AuthStore.Session> persistSession,
            Action onSignedOut)
        {
            _firebase = firebase ?? throw new ArgumentNullException(nameof(firebase));
            _getSession = getSession ?? throw new ArgumentNullException(nameof(getSession));
            _persistSession = persistSession ?? throw new ArgumentNullException(nameof(persistSession));
            _onSignedOut = onSignedOut ?? throw new ArgumentNullException(nameof(onSignedOut));
        }

        /// <summary>
        /// Single exception type for every server-call failure. Kind is the field IsRetriable and
        /// callers branch on, for example "Timeout", "InsufficientBalance" or "Http503".
        /// </summary>
        public class ServerException : Exception
        {
            public string Kind { get; }
            /// <summary>
            /// Set only when a response status was received. It is null for timeouts, network
            /// errors, malformed responses and NotAuthenticatedException.
            /// </summary>
            public int? HttpStatus { get; }
            public Dictionary<string, JsonElement>? Details { get; }

            public ServerException(string kind, string message, int? httpStatus = null,
                Dictionary<string, JsonElement>? details = null, Exception? inner = null)
                : base(message, inner)
            {
                Kind = kind;
                HttpStatus = httpStatus;
                Details = details;
            }
        }

        /// <summary>
        /// Kind "Unauthenticated" with no HttpStatus, so IsRetriable never retries it. It is thrown
        /// when there is no session, when a refresh is rejected, or on any 401.
        /// </summary>
        public sealed class NotAuthenticatedException : ServerException
        {
            public NotAuthenticatedException()
                : base("Unauthenticated", "Sign in to use Fenvoria translation.") { }
        }

        // ── Public method surface ────────────────────────────────────────────

        /// <summary>
        /// Translate a batch of game text. Response includes the updated balance.
        /// </summary>
        public async Task<TranslateResponse> TranslateAsync(
            IReadOnlyList<string> lines,
            string targetLanguage,
            string gameName,
            string? clientModel = null,
            CancellationToken ct = default)
        {
            // A null or empty batch sends no request and returns an empty response with Balance 0
            // and Model "".
            if (lines == null || lines.Count == 0)
                return new TranslateResponse();

            // Keys are sent as written. An empty gameName is sent rather than omitted, and "model"
            // is added only when a client model is given.
            var body = new Dictionary<string, object?>
            {
                ["lines"] = lines,
                ["targetLanguage"] = targetLanguage,
                ["gameName"] = gameName ?? "",
            };
            if (!string.IsNullOrEmpty(clientModel))
                body["model"] = clientModel;

            // A retriable failure may cause this route to be sent twice. A non-retriable one
            // propagates straight out as ServerException or NotAuthenticatedException.
            var data = await CallAsync("translate", body, ct).ConfigureAwait(false);
            // Deserialize returns null when the body is the JSON literal null, and that case falls
            // into the malformed check below.
            var payload = data.Deserialize<TranslateResultPayload>(JsonOptions);
            if (payload?.Translations == null)
                throw new ServerException("MalformedResponse", "translate response missing 'translations'");
            // Balance is 0 and Model is "" when the server omits them; only a missing
            // "translations" array counts as malformed.
            return new TranslateResponse
            {
                Translations = payload.Translations,
                Balance = payload.Balance,
                Model = payload.Model ?? "",
            };
        }

        /// <summary>
        /// One vision call: extracts dialogue and translates it in a single round-trip. The image
        /// is downscaled to a ~1080p pixel budget if larger and sent as JPEG q85; the response is
        /// a list of source/translation pairs.
        /// </summary>
        /// <param name="flash">
        /// When true, the request asks the server to use the Flash model for this call.
        /// </param>
        public async Task<TranslateImageResponse> TranslateImageAsync(
            SKBitmap image,
            string targetLanguage,
            string gameName,
            string? clientModel = null,
            bool flash = false,
            CancellationToken ct = default)
        {
            // An empty or null bitmap sends no request and returns empty pairs with Balance 0.
            if (image == null || image.Width <= 0 || image.Height <= 0)
                return new TranslateImageResponse();

            // src is whichever bitmap gets encoded. The caller's image is never disposed here,
            // while scaled is owned by this method and is released in the finally block.
            SKBitmap src = image;
            SKBitmap? scaled = null;
            try
            {
                // Downscale to a fixed pixel budget — larger sources only cost tokens and bandwidth.
                long srcPixels = (long)image.Width * image.Height;
                // Only images over the budget are resized; smaller ones are encoded at their own
                // size.
                if (srcPixels > MaxImagePixelArea)
                {
                    // The square root applies the area ratio evenly to both sides. For 3840×2160
                    // (8,294,400 px) the ratio is sqrt(0.25) = 0.5; for 2560×1440 it is
                    // sqrt(0.5625) = 0.75. Both give 1920×1080.
                    double ratio = Math.Sqrt((double)MaxImagePixelArea / srcPixels);
                    // Rounding keeps the aspect ratio close to the original, and Math.Max keeps a
                    // very thin image from collapsing to zero width.
                    int newW = Math.Max(1, (int)Math.Round(image.Width * ratio));
                    int newH = Math.Max(1, (int)Math.Round(image.Height * ratio));
                    // The color and alpha types match the source, so ScalePixels only has to
                    // resample, not convert formats.
                    scaled = new SKBitmap(newW, newH, image.ColorType, image.AlphaType);
                    // Bilinear filtering with linear mipmaps keeps small text more legible than
                    // nearest-neighbour sampling would when shrinking.
                    if (image.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear)))
                    {
                        src = scaled;
                        Logging.Log.Info($"Image downscale: {image.Width}×{image.Height} → {newW}×{newH} (1080p budget)");
                    }
                    else
                    {
                        // On failure the unused target is released at once and cleared, so the
                        // finally block does not dispose it a second time.
                        scaled.Dispose();
                        scaled = null;
                        Logging.Log.Warn("Image downscale ScalePixels returned false; sending original.");
                    }
                }

                // JPEG q85 — much smaller than PNG for screenshots.
                string base64;
                // Nested usings release the image, the encoded data and the stream before the
                // request is sent.
                using (var skImage = SKImage.FromBitmap(src))
                using (var jpeg = skImage.Encode(SKEncodedImageFormat.Jpeg, JpegQuality))
                using (var ms = new MemoryStream())
                {
                    jpeg.SaveTo(ms);
                    var bytes = ms.ToArray();
                    base64 = Convert.ToBase64String(bytes);
                    // Integer division rounds the size down; 150,000 bytes logs as 146 KB.
                    Logging.Log.Info($"Image encode: JPEG q{JpegQuality} → {bytes.Length / 1024} KB ({src.Width}×{src.Height})");
                }

                // "imageFormat" tells the server the base64 payload is JPEG, matching the encoder
                // above.
                var body = new Dictionary<string, object?>
                {
                    ["imageBase64"] = base64,
                    ["targetLanguage"] = targetLanguage,
                    ["gameName"] = gameName ?? "",
                    ["imageFormat"] = "jpeg",
                };
                if (!string.IsNullOrEmpty(clientModel))
                    body["model"] = clientModel;
                // Per-call model override to Flash.
                if (flash)
                    body["flash"] = true;

                // The await sits inside the try, so a scaled bitmap is disposed only after the
                // request finishes or fails.
                var data = await CallAsync("translateImage", body, ct).ConfigureAwait(false);
                var payload = data.Deserialize<TranslateImageResultPayload>(JsonOptions);
                if (payload?.Pairs == null)
                    throw new ServerException("MalformedResponse", "translateImage response missing 'pairs'");

                // Pairs keep the server's order, and a null original or translation becomes "".
                var pairs = new List<(string original, string translation)>(payload.Pairs.Length);
                foreach (var p in payload.Pairs)
                    pairs.Add((p.Original ?? "", p.Translation ?? ""));

                return new TranslateImageResponse
                {
                    Pairs = pairs,
                    Balance = payload.Balance,
                    Model = payload.Model ?? "",
                };
            }
            finally
            {
                // Runs on success, on exception and on cancellation. The caller's bitmap is never
                // touched.
                scaled?.Dispose();
            }
        }

        /// <summary>
        /// Voice in-game translate. Ships WAV audio to the server and gets back the translation
        /// of the recognised speech.
        /// </summary>
        public async Task<TranslateVoiceResponse> TranslateVoiceAsync(
            byte[] wavBytes,
            string targetLanguage,
            string gameName,
            string? clientModel = null,
            CancellationToken ct = default)
        {
            // Unlike the text and image calls, an empty buffer throws instead of returning an
            // empty response. HttpStatus is null, so this is never retried.
            if (wavBytes == null || wavBytes.Length == 0)
                throw new ServerException("InvalidArgument", "Empty audio buffer.");

            // The whole WAV buffer is base64-encoded into the JSON body, which grows it by about a
            // third.
            var body = new Dictionary<string, object?>
            {
                ["audioBase64"] = Convert.ToBase64String(wavBytes),
                ["mimeType"] = "audio/wav",
                ["targetLanguage"] = targetLanguage,
                ["gameName"] = gameName ?? "",
            };
            if (!string.IsNullOrEmpty(clientModel))
                body["model"] = clientModel;

            var data = await CallAsync("translateVoice", body, ct).ConfigureAwait(false);
            var payload = data.Deserialize<TranslateVoiceResultPayload>(JsonOptions);

            // No speech detected — nothing to translate.
            if (payload != null && payload.NoSpeech)
                return new TranslateVoiceResponse { Translation = "", NoSpeech = true, Balance = payload.Balance };

            // The noSpeech flag is checked first, so a no-speech reply without a translation is
            // not treated as malformed. Any other reply must carry "translation".
            if (payload?.Translation == null)
                throw new ServerException("MalformedResponse", "translateVoice response missing 'translation'");
            return new TranslateVoiceResponse
            {
                Translation = payload.Translation,
                Balance = payload.Balance,
            };
        }

        // ── Billing ──────────────────────────────────────────────────────────

        public async Task<ClaimSignupBonusResponse> ClaimSignupBonusAsync(CancellationToken ct = default)
        {
            // The empty anonymous object serializes as {}, so this POST carries an empty JSON
            // object.
            var data = await CallAsync("claimSignupBonus", new { }, ct).ConfigureAwait(false);
            // Only a null root is rejected; Balance is 0 and Granted is false when those fields
            // are missing.
            var p = data.Deserialize<ClaimBonusPayload>(JsonOptions)
                ?? throw new ServerException("MalformedResponse", "claimSignupBonus response empty");
            return new ClaimSignupBonusResponse { Balance = p.Balance, Granted = p.Granted };
        }

        public async Task<CreateCheckoutResponse> CreateCheckoutAsync(string productId, CancellationToken ct = default)
        {
            // Checked before any network work, and thrown as ArgumentException rather than
            // ServerException.
            if (string.IsNullOrEmpty(productId))
                throw new ArgumentException("productId required", nameof(productId));
            var body = new Dictionary<string, object?> { ["productId"] = productId };
            var data = await CallAsync("createCheckout", body, ct).ConfigureAwait(false);
            // The same message covers both a null root and an empty URL below.
            var p = data.Deserialize<CheckoutPayload>(JsonOptions)
                ?? throw new ServerException("MalformedResponse", "createCheckout response missing 'checkoutUrl'");
            if (string.IsNullOrEmpty(p.CheckoutUrl))
                throw new ServerException("MalformedResponse", "createCheckout response missing 'checkoutUrl'");
            // A missing checkout id becomes "", but a missing checkoutUrl is an error.
            return new CreateCheckoutResponse
            {
                CheckoutUrl = p.CheckoutUrl,
                CheckoutId = p.CheckoutId ?? ""
            };
        }

        public async Task<GetCustomerPortalResponse> GetCustomerPortalAsync(CancellationToken ct = default)
        {
            var data = await CallAsync("getCustomerPortal", new { }, ct).ConfigureAwait(false);
            // As with checkout, a null body or an empty portalUrl both throw MalformedResponse.
            var p = data.Deserialize<CustomerPortalPayload>(JsonOptions)
                ?? throw new ServerException("MalformedResponse", "getCustomerPortal response missing 'portalUrl'");
            if (string.IsNullOrEmpty(p.PortalUrl))
                throw new ServerException("MalformedResponse", "getCustomerPortal response missing 'portalUrl'");
            return new GetCustomerPortalResponse { PortalUrl = p.PortalUrl };
        }

        public async Task<GetMySubscriptionResponse> GetMySubscriptionAsync(CancellationToken ct = default)
        {
            // This route is a GET, so CallOnceAsync attaches no body and the empty object is
            // ignored.
            var data = await CallAsync("getMySubscription", new { }, ct).ConfigureAwait(false);
            var p = data.Deserialize<MySubscriptionPayload>(JsonOptions);
            // A null payload yields Balance 0 and no subscription instead of an error.
            var balance = p?.Balance ?? 0;
            var sub = p?.Subscription;
            // A missing or null "subscription" means the account has none, and Subscription is
            // left null.
            if (sub == null)
                return new GetMySubscriptionResponse { Subscription = null, Balance = balance };
            // Missing tier and status fall back to "free" and "expired", and the period timestamps
            // fall back to 0.
            return new GetMySubscriptionResponse
            {
                Balance = balance,
                Subscription = new MySubscriptionView
                {
                    Tier = sub.Tier ?? "free",
                    Status = sub.Status ?? "expired",
                    CreemSubId = sub.CreemSubId ?? "",
                    CreemCustomerId = sub.CreemCustomerId ?? "",
                    CreemProductId = sub.CreemProductId ?? "",
                    PeriodStartMs = sub.PeriodStartMs,
                    PeriodEndMs = sub.PeriodEndMs,
                    PendingTier = sub.PendingTier ?? "",
                },
            };
        }

        public async Task<CancelMySubscriptionResponse> CancelMySubscriptionAsync(CancellationToken ct = default)
        {
            var data = await CallAsync("cancelMySubscription", new { }, ct).ConfigureAwait(false);
            // There is no malformed-response check; a null or partial reply reports status
            // "canceled".
            var p = data.Deserialize<CancelSubPayload>(JsonOptions);
            return new CancelMySubscriptionResponse
            {
                SubscriptionId = p?.SubscriptionId ?? "",
                Status = p?.Status ?? "canceled",
            };
        }

        public async Task<ResumeMySubscriptionResponse> ResumeMySubscriptionAsync(CancellationToken ct = default)
        {
            var data = await CallAsync("resumeMySubscription", new { }, ct).ConfigureAwait(false);
            // Same fallback pattern as cancel, with "active" as the default status.
            var p = data.Deserialize<ResumeSubPayload>(JsonOptions);
            return new ResumeMySubscriptionResponse
            {
                SubscriptionId = p?.SubscriptionId ?? "",
                Status = p?.Status ?? "active",
            };
        }

        /// <summary>
        /// Asks the server to switch the subscription to the given product. The response
        /// carries the change kind, the current and pending tier, the balance and
        /// <see cref="ChangePlanResponse.EffectiveAtMs"/>.
        /// </summary>
        public async Task<ChangePlanResponse> ChangePlanAsync(string productId, CancellationToken ct = default)
        {
            // Same precondition as CreateCheckoutAsync.
            if (string.IsNullOrEmpty(productId))
                throw new ArgumentException("productId required", nameof(productId));

            var body = new Dictionary<string, object?> { ["productId"] = productId };
            var data = await CallAsync("changePlan", body, ct).ConfigureAwait(false);
            // Every field falls back to "" or 0, so a reply with missing fields still returns a
            // response.
            var p = data.Deserialize<ChangePlanPayload>(JsonOptions);
            return new ChangePlanResponse
            {
                Kind = p?.Kind ?? "",
                Tier = p?.Tier ?? "",
                PendingTier = p?.PendingTier ?? "",
                Balance = p?.Balance ?? 0,
                EffectiveAtMs = p?.EffectiveAtMs ?? 0L,
            };
        }

        /// <summary>
        /// Its defaults match the fallbacks GetMySubscriptionAsync applies to missing fields.
        /// </summary>
        public sealed class MySubscriptionView
        {
            public string Tier { get; init; } = "free";
            public string Status { get; init; } = "expired";
            public string CreemSubId { get; init; } = "";
            public string CreemCustomerId { get; init; } = "";
            public string CreemProductId { get; init; } = "";
            public long PeriodStartMs { get; init; }
            public long PeriodEndMs { get; init; }
            public string PendingTier { get; init; } = "";
        }

        public sealed class GetMySubscriptionResponse
        {
            /// <summary>
            /// Null when the server reports no subscription.
            /// </summary>
            public MySubscriptionView? Subscription { get; init; }
            public int Balance { get; init; }
        }

        public sealed class CancelMySubscriptionResponse
        {
            public string SubscriptionId { get; init; } = "";
            public string Status { get; init; } = "";
        }

        public sealed class ResumeMySubscriptionResponse
        {
            public string SubscriptionId { get; init; } = "";
            public string Status { get; init; } = "";
        }

        public sealed class ChangePlanResponse
        {
            public string Kind { get; init; } = "";
            public string Tier { get; init; } = "";
            public string PendingTier { get; init; } = "";
            public int Balance { get; init; }
            /// <summary>
            /// 0 when the server omitted effectiveAtMs.
            /// </summary>
            public long EffectiveAtMs { get; init; }
        }

        // ── Wire payload classes ─────────────────────────────────────────────

        private sealed class MySubscriptionPayload
        {
            /// <summary>
            /// An int left at 0 when "balance" is absent.
            /// </summary>
            [JsonPropertyName("balance")] public int Balance { get; set; }
            [JsonPropertyName("subscription")] public MySubscriptionPayloadInner? Subscription { get; set; }
        }

        private sealed class MySubscriptionPayloadInner
        {
            [JsonPropertyName("tier")] public string? Tier { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("creemSubId")] public string? CreemSubId { get; set; }
            [JsonPropertyName("creemCustomerId")] public string? CreemCustomerId { get; set; }
            [JsonPropertyName("creemProductId")] public string? CreemProductId { get; set; }
            [JsonPropertyName("periodStartMs")] public long PeriodStartMs { get; set; }
            [JsonPropertyName("periodEndMs")] public long PeriodEndMs { get; set; }
            [JsonPropertyName("pendingTier")] public string? PendingTier { get; set; }
        }

        private sealed class ChangePlanPayload
        {
            [JsonPropertyName("kind")] public string? Kind { get; set; }
            [JsonPropertyName("tier")] public string? Tier { get; set; }
            [JsonPropertyName("pendingTier")] public string? PendingTier { get; set; }
            [JsonPropertyName("balance")] public int Balance { get; set; }
            /// <summary>
            /// Nullable, so an absent value can be told apart from 0 before ChangePlanAsync maps it
            /// to 0.
            /// </summary>
            [JsonPropertyName("effectiveAtMs")] public long? EffectiveAtMs { get; set; }
        }

        private sealed class CancelSubPayload
        {
            [JsonPropertyName("subscriptionId")] public string? SubscriptionId { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
        }

        private sealed class ResumeSubPayload
        {
            [JsonPropertyName("subscriptionId")] public string? SubscriptionId { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
        }

        public sealed class TranslateResponse
        {
            public IReadOnlyList<string> Translations { get; init; } = Array.Empty<string>();
            public int Balance { get; init; }
            public string Model { get; init; } = "";
        }

        public sealed class TranslateImageResponse
        {
            /// <summary>
            /// Tuples built from ImagePair entries; the default is an empty array so callers can
            /// enumerate without null checks.
            /// </summary>
            public IReadOnlyList<(string original, string translation)> Pairs { get; init; }
                = Array.Empty<(string, string)>();
            public int Balance { get; init; }
            public string Model { get; init; } = "";
        }

        public sealed class ClaimSignupBonusResponse
        {
            public int Balance { get; init; }
            public bool Granted { get; init; }
        }

        public sealed class TranslateVoiceResponse
        {
            public string Translation { get; init; } = "";
            public int Balance { get; init; }
            /// <summary>
            /// No speech was detected in the audio; there is no translation.
            /// </summary>
            public bool NoSpeech { get; init; }
        }

        private sealed class TranslateResultPayload
        {
            [JsonPropertyName("translations")] public string[]? Translations { get; set; }
            [JsonPropertyName("balance")] public int Balance { get; set; }
            [JsonPropertyName("model")] public string? Model { get; set; }
        }

        private sealed class TranslateImageResultPayload
        {
            [JsonPropertyName("pairs")] public ImagePair[]? Pairs { get; set; }
            [JsonPropertyName("balance")] public int Balance { get; set; }
            [JsonPropertyName("model")] public string? Model { get; set; }
        }

        private sealed class ImagePair
        {
            [JsonPropertyName("original")] public string? Original { get; set; }
            [JsonPropertyName("translation")] public string? Translation { get; set; }
        }

        private sealed class ClaimBonusPayload
        {
            [JsonPropertyName("balance")] public int Balance { get; set; }
            [JsonPropertyName("granted")] public bool Granted { get; set; }
        }

        private sealed class TranslateVoiceResultPayload
        {
            [JsonPropertyName("translation")] public string? Translation { get; set; }
            [JsonPropertyName("balance")] public int Balance { get; set; }
            /// <summary>
            /// Defaults to false when the server omits it, which sends the reply through the
            /// translation check.
            /// </summary>
            [JsonPropertyName("noSpeech")] public bool NoSpeech { get; set; }
        }

        public sealed class CreateCheckoutResponse
        {
            public string CheckoutUrl { get; init; } = "";
            public string CheckoutId { get; init; } = "";
        }

        private sealed class CheckoutPayload
        {
            [JsonPropertyName("checkoutUrl")] public string? CheckoutUrl { get; set; }
            [JsonPropertyName("checkoutId")] public string? CheckoutId { get; set; }
        }

        public sealed class GetCustomerPortalResponse
        {
            public string PortalUrl { get; init; } = "";
        }

        private sealed class CustomerPortalPayload
        {
            [JsonPropertyName("portalUrl")] public string? PortalUrl { get; set; }
        }

        // ── Internals ────────────────────────────────────────────────────────

        private async Task<JsonElement> CallAsync(string functionName, object? data, CancellationToken ct)
        {
            // At most two sends per call, and each attempt re-reads and, if needed, refreshes the
            // session.
            const int maxRetriableAttempts = 2;
            int attempt = 1;
            while (attempt <= maxRetriableAttempts)
            {
                try
                {
                    // A success returns right away, and the loop only repeats after a retriable
                    // failure on the first attempt.
                    return await CallOnceAsync(functionName, data, ct).ConfigureAwait(false);
                }
                catch (ServerException ex) when (attempt < maxRetriableAttempts && IsRetriable(ex))
                {
                    // The exception filter is false on attempt 2, so a second failure propagates
                    // unchanged to the caller.
                    Logging.Log.Warn($"Transient '{ex.Kind}' (attempt {attempt}/{maxRetriableAttempts}) on {functionName}; retrying after backoff.");
                    // The backoff is cancellable, so a cancelled call ends without a second send.
                    try { await Task.Delay(TimeSpan.FromMilliseconds(750), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                }
                attempt++;
            }
            throw new ServerException("Unknown", "Retry loop fell through.");
        }

        /// <summary>
        /// Retries transport failures and 5xx responses. For example 402 (InsufficientBalance), 429
        /// (InvalidArgument) and NotAuthenticatedException are not retried.
        /// </summary>
        private static bool IsRetriable(ServerException ex)
        {
            if (ex.Kind == "Timeout" || ex.Kind == "NetworkUnavailable") return true;
            if (ex.HttpStatus != null && ex.HttpStatus.Value >= 500 && ex.HttpStatus.Value < 600) return true;
            // Catches "Http5xx" kinds that ParseError builds, for example "Http503".
            if (ex.Kind.StartsWith("Http5", StringComparison.Ordinal)) return true;
            return false;
        }

        private async Task<JsonElement> CallOnceAsync(string functionName, object? data, CancellationToken ct)
        {
            // Pull a valid session and refresh if near expiry (single-flight via _refreshGate).
            var session = _getSession() ?? throw new NotAuthenticatedException();
            // The freshness check is called with 300 before every request. A fresh token skips the
            // gate entirely.
            if (!session.IsIdTokenFresh(300))
            {
                // Waiting honours cancellation and throws before the try, so Release is never
                // called for a slot that was not taken.
                await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Re-checked inside the gate so callers that queued behind a refresh don't
                    // each start another one once the session reports fresh.
                    if (!session.IsIdTokenFresh(300))
                    {
                        try
                        {
                            await _firebase.RefreshAsync(session, ct).ConfigureAwait(false);
                            // The session is persisted only after RefreshAsync completes without
                            // throwing.
                            _persistSession(session);
                        }
                        catch (FirebaseAuthClient.FirebaseAuthException ex) when (ex.Kind == "InvalidCredential")
                        {
                            // Only the "InvalidCredential" kind signs the user out. Other
                            // FirebaseAuthException kinds propagate as they are and are not
                            // retried.
                            Logging.Log.Warn("Refresh token rejected; signing user out.");
                            _onSignedOut();
                            throw new NotAuthenticatedException();
                        }
                    }
                }
                finally
                {
                    // Released on every path, including a failed refresh, so later callers are not
                    // blocked.
                    _refreshGate.Release();
                }
            }

            // Route names are case-sensitive dictionary keys. An unknown name, for example
            // "fooBar", goes as POST to /api/fooBar.
            var (method, path) = RouteMap.TryGetValue(functionName, out var route)
                ? route
                : ("POST", "/api/" + functionName);
            // BaseUrl is concatenated as-is, so a FENVORIA_API_BASE override must not end with a
            // slash.
            var url = BaseUrl + path;
            HttpResponseMessage resp;
            try
            {
                // Any method other than "GET" in RouteMap is sent as POST.
                using var req = new HttpRequestMessage(method == "GET" ? HttpMethod.Get : HttpMethod.Post, url);
                // GET requests carry no body, so data is ignored for them.
                if (method != "GET")
                    req.Content = JsonContent.Create(data, mediaType: null, options: JsonOptions);
                // The token is set per request rather than on the shared client, because each call
                // may carry a different or newly refreshed token.
                req.Headers.Add("Authorization", "Bearer " + session.IdToken);
                // Without ResponseHeadersRead the body is buffered inside this call, so the
                // 45-second Timeout covers the download too.
                resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                // Any TaskCanceledException from the send, whether from the client Timeout or from
                // ct, becomes the retriable "Timeout" kind.
                throw new ServerException("Timeout", "Server request timed out.", inner: ex);
            }
            catch (HttpRequestException ex)
            {
                // DNS, connection and TLS failures arrive as HttpRequestException and become the
                // retriable "NetworkUnavailable" kind.
                throw new ServerException("NetworkUnavailable", $"Network error: {ex.Message}", inner: ex);
            }

            // The status is captured before parsing so both error paths below can use it.
            int statusCode = (int)resp.StatusCode;
            // Declared outside the try so the finally block can dispose it whether parsing
            // succeeded or not.
            JsonDocument? doc = null;
            try
            {
                var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                try
                {
                    // An empty or non-JSON body throws JsonException here. On a success status
                    // that exception is not caught and propagates unwrapped.
                    doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                }
                catch (JsonException ex) when (!resp.IsSuccessStatusCode)
                {
                    // Error bodies from the hosting layer may not be JSON.
                    if (statusCode == 401) { _onSignedOut(); throw new NotAuthenticatedException(); }
                    // default(JsonElement) has ValueKind Undefined, so ParseError falls back to
                    // the "server_error" message key.
                    var (rawKind, rawMsg) = ParseError(default, statusCode);
                    throw new ServerException(rawKind, rawMsg, statusCode, inner: ex);
                }

                if (!resp.IsSuccessStatusCode)
                {
                    // The error key comes from the body's "error" string when present.
                    var (kind, msg) = ParseError(doc.RootElement, statusCode);
                    // Any 401 signs the user out and throws NotAuthenticatedException, whatever
                    // the body says.
                    if (statusCode == 401) { _onSignedOut(); throw new NotAuthenticatedException(); }
                    throw new ServerException(kind, msg, statusCode);
                }

                // Clone copies the element out of the document, so it stays usable after the
                // finally block disposes doc.
                return doc.RootElement.Clone();
            }
            finally
            {
                // Disposes the document, if one was parsed, and always the response, on success
                // and on every error path.
                doc?.Dispose();
                resp.Dispose();
            }
        }

        /// <summary>
        /// Maps a status code to an exception kind and takes the message from the body. A body with
        /// no string "error" property, including a non-object root, gives "server_error".
        /// </summary>
        private static (string kind, string msg) ParseError(JsonElement root, int httpStatus)
        {
            string errorKey = root.ValueKind == JsonValueKind.Object
                            && root.TryGetProperty("error", out var errProp)
                            && errProp.ValueKind == JsonValueKind.String
                ? (errProp.GetString() ?? "server_error")
                : "server_error";

            // 402, 412 and 502 carry the kinds callers branch on; every other status outside 400,
            // 401, 403 and 429 maps to "Http<code>". For example, 503 becomes "Http503", which
            // IsRetriable matches by prefix; "Upstream" (502) is retried through its HttpStatus.
            return httpStatus switch
            {
                401 => ("Unauthenticated", errorKey),
                400 or 403 or 429 => ("InvalidArgument", errorKey),
                402 => ("InsufficientBalance", errorKey),
                412 => ("FailedPrecondition", errorKey),
                502 => ("Upstream", errorKey),
                >= 500 => ($"Http{httpStatus}", errorKey),
                _ => ($"Http{httpStatus}", errorKey),
            };
        }
    }
}
