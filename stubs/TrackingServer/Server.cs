// Stand-in for the tracking server the app talks to: a minimal API answering the app's 19
// "api/MobileApp/<Action>" calls from the in-memory State, plus the camera web page and the camera
// stream (a YUV4MPEG2 video it draws itself) that those calls hand out.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace TrackingServer
{
    /// <summary>
    /// StartAsync loads a State from the seed, maps each MobileApp action to an Api handler, and
    /// returns once the host listens. Login stores a random session id against the account in
    /// State.Sessions. Every other handler needs that SessionID together with the matching
    /// AccountID, and runs under the State.Sync lock through Signed or ForDevice, which also checks
    /// that the device belongs to the account. Q reads each argument from the query first and from
    /// a form body second. StartLiveStream marks a channel live and stores its stream link. Stream
    /// checks IsLive before each frame, so it sends frames only while the channel stays on.
    /// </summary>
    public static class Server
    {
        // Builds and starts the server on url ("http://127.0.0.1:0" picks a free port). The seed
        // defaults to seed.json beside the program.
        public static async Task<RunningServer> StartAsync(string url, string seedPath = null)
        {
            State state = State.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = typeof(Server).Assembly.GetName().Name,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();

            Api api = new Api(state, app.Lifetime.ApplicationStopping);
            RouteGroupBuilder group = app.MapGroup("/api/MobileApp");
            group.MapPost("/Login", api.Login);
            group.MapPost("/GetDeviceData", api.GetDeviceData);
            group.MapGet("/GetOtherUsers", api.GetOtherUsers);
            group.MapPost("/GetFences", api.GetFences);
            group.MapPost("/UpdateFence", api.UpdateFence);
            group.MapGet("/GetHistory", api.GetHistory);
            group.MapGet("/GetCommands", api.GetCommands);
            group.MapPost("/SendCommand", api.SendCommand);
            group.MapPost("/ArmDevice", api.ArmDevice);
            group.MapGet("/GetRouteV2", api.GetRouteV2);
            group.MapPost("/ChangePassword", api.ChangePassword);
            group.MapPost("/UpdateAccount", api.UpdateAccount);
            group.MapPost("/UpdateDevice", api.UpdateDevice);
            group.MapGet("/GetUserMessages", api.GetUserMessages);
            group.MapGet("/CheckLiveView", api.CheckLiveView);
            group.MapGet("/StartLiveStream", api.StartLiveStream);
            group.MapPost("/RequestCameraViewURL", api.RequestCameraViewUrl);
            group.MapGet("/GetMyName", api.GetMyName);
            group.MapPost("/UpdateMyName", api.UpdateMyName);
            app.MapGet("/camview/{asset:int}", api.CameraViewPage);
            app.MapGet("/stream/{asset:int}/{channel:int}.y4m", api.Stream);

            await app.StartAsync();
            return new RunningServer(app, state, app.Urls.First().TrimEnd('/') + "/");
        }
    }

    public sealed class RunningServer : IAsyncDisposable
    {
        private readonly WebApplication mApp;

        internal RunningServer(WebApplication app, State state, string baseUrl)
        {
            mApp = app;
            State = state;
            BaseUrl = baseUrl;
        }

        // e.g. "http://127.0.0.1:43123/"
        public string BaseUrl { get; }

        // Lock State.Sync while reading or changing it.
        public State State { get; }

        public Task WaitForShutdownAsync()
        {
            return mApp.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await mApp.StopAsync();
            await mApp.DisposeAsync();
        }
    }

    internal sealed class Api
    {
        private const int FrameWidth = 176;
        private const int FrameHeight = 144;
        private const int FramesPerSecond = 5;

        private readonly State mState;
        private readonly CancellationToken mStopping;

        public Api(State state, CancellationToken stopping)
        {
            mState = state;
            mStopping = stopping;
        }

        public IResult Login(HttpRequest r)
        {
            lock (mState.Sync)
            {
                Account account = mState.Accounts.FirstOrDefault(a => string.Equals(a.Username, Q(r, "AccountName"), StringComparison.OrdinalIgnoreCase)
                    && a.Password == Q(r, "AccountPassword"));
                if (account == null)
                {
                    return Results.Text("Invalid account name or password", "text/plain", statusCode: 401);
                }
                string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
                mState.Sessions[session] = account.AccountID;
                JsonObject reply = JsonSerializer.SerializeToNode(account, Wire.Options).AsObject();
                reply["SessionID"] = session;
                return Json(reply);
            }
        }

        public IResult GetDeviceData(HttpRequest r)
        {
            return Signed(r, account =>
            {
                PhoneReport phone = mState.Phone(account.AccountID);
                phone.PushSettings = int.TryParse(Q(r, "PushSettings"), out int push) ? push : 0;
                phone.Lat = Number(Q(r, "Lat"));
                phone.Lon = Number(Q(r, "Lon"));
                phone.Connections.Add(r.HttpContext.Connection.Id);
                return Json(new { account.AccountID, SessionID = Q(r, "SessionID"), Devices = mState.DevicesOf(account.AccountID) });
            });
        }

        public IResult GetOtherUsers(HttpRequest r)
        {
            return Signed(r, account =>
            {
                PhoneReport phone = mState.Phone(account.AccountID);
                phone.Lat = Number(Q(r, "Lat"));
                phone.Lon = Number(Q(r, "Lon"));
                return Json(mState.OtherUsers.TryGetValue(account.AccountID, out List<AppUser> users) ? users : new List<AppUser>());
            });
        }

        public IResult GetFences(HttpRequest r)
        {
            return Signed(r, account => Json(mState.Fences.Where(f => f.AccountID == account.AccountID).ToList()));
        }

        public async Task<IResult> UpdateFence(HttpRequest r)
        {
            Fence fence = await Body<Fence>(r);
            return Signed(r, account =>
            {
                if (fence == null)
                {
                    return Results.BadRequest();
                }
                Fence existing = mState.Fences.FirstOrDefault(f => f.AccountID == account.AccountID && fence.DBID != null && f.DBID == fence.DBID);
                if (fence.Delete)
                {
                    return Json(existing != null && mState.Fences.Remove(existing));
                }
                if (fence.DBID != null && existing == null)
                {
                    return Json(false);
                }
                fence.AccountID = account.AccountID;
                fence.Path ??= new List<Location>();
                fence.AppliesToDevices ??= new List<string>();
                fence.UpdateEffectiveArea();
                if (existing == null)
                {
                    fence.DBID = mState.Fences.Select(f => f.DBID ?? 0).DefaultIfEmpty(0).Max() + 1;
                    mState.Fences.Add(fence);
                }
                else
                {
                    mState.Fences[mState.Fences.IndexOf(existing)] = fence;
                }
                return Json(true);
            });
        }

        public IResult GetHistory(HttpRequest r)
        {
            return ForDevice(r, "DevicedbId", (account, device) =>
            {
                if (!DateTime.TryParseExact(Q(r, "Date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
                {
                    return Results.BadRequest();
                }
                List<HistoryRecord> records = mState.History.TryGetValue(device.DbID, out List<HistoryRecord> all) ? all : new List<HistoryRecord>();
                return Json(records.Where(h => DateTime.Parse(h.Dt, CultureInfo.InvariantCulture).Date == day).ToList());
            });
        }

        public IResult GetCommands(HttpRequest r)
        {
            return ForDevice(r, "DBID", (account, device) => Json(CommandsOf(device)));
        }

        public IResult SendCommand(HttpRequest r)
        {
            return ForDevice(r, "DBID", (account, device) =>
            {
                if (!string.IsNullOrEmpty(device.CommandPassword) && device.CommandPassword != Q(r, "CommandPassword"))
                {
                    return Json(new { Success = false, Message = "Incorrect command password" });
                }
                Command command = CommandsOf(device).FirstOrDefault(c => c.CommandID.ToString(CultureInfo.InvariantCulture) == Q(r, "CommandID"));
                if (command == null)
                {
                    return Json(new { Success = false, Message = "Unknown command" });
                }
                DateTime now = DateTime.Now;
                mState.SentCommands.Add(new SentCommand { DeviceID = device.DbID, CommandID = command.CommandID });
                device.LastCommandText = $"{command.CommandName} sent {now.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)}";
                return Json(new { Success = true, Message = $"{command.CommandName} sent to {device.Name}" });
            });
        }

        public IResult ArmDevice(HttpRequest r)
        {
            return ForDevice(r, "DBID", (account, device) =>
            {
                if (device.AutoArmActive || !bool.TryParse(Q(r, "Arm"), out bool arm))
                {
                    return Json(false);
                }
                device.MotionAlarmEnabled = arm;
                return Json(true);
            });
        }

        // A straight line of ten evenly spaced points from Start to Finish.
        public IResult GetRouteV2(HttpRequest r)
        {
            lock (mState.Sync)
            {
                if (SignedIn(r) == null)
                {
                    return NoSession();
                }
            }
            string[] start = (Q(r, "Start") ?? "").Split(',');
            string[] finish = (Q(r, "Finish") ?? "").Split(',');
            if (start.Length != 2 || finish.Length != 2)
            {
                return Results.BadRequest();
            }
            double lat1 = Number(start[0]), lon1 = Number(start[1]), lat2 = Number(finish[0]), lon2 = Number(finish[1]);
            List<Location> route = new List<Location>();
            for (int i = 0; i < 10; i++)
            {
                route.Add(new Location { Latitude = lat1 + (lat2 - lat1) * i / 9, Longitude = lon1 + (lon2 - lon1) * i / 9 });
            }
            return Json(route);
        }

        public IResult ChangePassword(HttpRequest r)
        {
            return Signed(r, account =>
            {
                if (account.Password != (Q(r, "OldPassword") ?? ""))
                {
                    return Results.Text("Old password incorrect", "text/plain", statusCode: 401);
                }
                account.Password = Q(r, "NewPassword") ?? "";
                return Json(true);
            });
        }

        public async Task<IResult> UpdateAccount(HttpRequest r)
        {
            Account sent = await Body<Account>(r);
            return Signed(r, account =>
            {
                if (sent == null)
                {
                    return Results.BadRequest();
                }
                account.Lang = sent.Lang ?? account.Lang;
                account.DistanceUnits = sent.DistanceUnits ?? account.DistanceUnits;
                account.DateFormat = sent.DateFormat ?? account.DateFormat;
                return Json(true);
            });
        }

        public async Task<IResult> UpdateDevice(HttpRequest r)
        {
            DeviceSettings settings = await Body<DeviceSettings>(r);
            return ForDevice(r, "DevicedbID", (account, device) =>
            {
                if (settings == null)
                {
                    return Results.BadRequest();
                }
                device.Name = settings.Name ?? device.Name;
                device.TimeOffset = settings.TimeOffset;
                device.DSTEnabled = settings.DSTEnabled;
                device.LowBatteryLevel = settings.LowBatteryLevel;
                device.Notes = settings.Notes;
                device.AlertContacts = settings.AlertContacts;
                device.MaxSpeed = settings.MaxSpeed;
                return Json(true);
            });
        }

        public IResult GetUserMessages(HttpRequest r)
        {
            return ForDevice(r, "dbID", (account, device) =>
            {
                if (!DateTime.TryParseExact(Q(r, "DTFrom"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime from)
                    || !DateTime.TryParseExact(Q(r, "DTTo"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime to))
                {
                    return Results.BadRequest();
                }
                List<UserMessage> messages = mState.Messages.TryGetValue(device.DbID, out List<UserMessage> all) ? all : new List<UserMessage>();
                return Json(messages.Where(m =>
                {
                    DateTime added = DateTime.ParseExact(m.DateAdded, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture).Date;
                    return added >= from && added <= to;
                }).ToList());
            });
        }

        // A device without cameras gets a camera model with no channels.
        public IResult CheckLiveView(HttpRequest r)
        {
            return ForDevice(r, "AssetID", (account, device) => Json(CameraOf(device) ?? new Camera()));
        }

        public IResult StartLiveStream(HttpRequest r)
        {
            return ForDevice(r, "ASsetID", (account, device) =>
            {
                Channel channel = CameraOf(device)?.Channels.FirstOrDefault(c => c.CamID.ToString(CultureInfo.InvariantCulture) == Q(r, "Channel"));
                if (channel == null)
                {
                    return Json(false);
                }
                channel.Status = 1;
                channel.FullStream = $"{BaseUrl(r)}stream/{device.DbID}/{channel.CamID}.y4m";
                return Json(true);
            });
        }

        public IResult RequestCameraViewUrl(HttpRequest r)
        {
            return ForDevice(r, "AssetID", (account, device) => Json($"{BaseUrl(r)}camview/{device.DbID}"));
        }

        public IResult GetMyName(HttpRequest r)
        {
            lock (mState.Sync)
            {
                return Json(mState.FriendlyNames.TryGetValue(Q(r, "Serial") ?? "", out string name) ? name : "");
            }
        }

        public IResult UpdateMyName(HttpRequest r)
        {
            lock (mState.Sync)
            {
                mState.FriendlyNames[Q(r, "Serial") ?? ""] = Q(r, "Name") ?? "";
                return Json(true);
            }
        }

        // The page RequestCameraViewURL hands out: the device's channels, with links to live ones.
        public IResult CameraViewPage(HttpRequest r, int asset)
        {
            lock (mState.Sync)
            {
                Device device = mState.Device(asset);
                if (device == null)
                {
                    return NoDevice();
                }
                StringBuilder html = new StringBuilder();
                html.Append($"<!DOCTYPE html><html><head><title>{Esc(device.Name)} cameras</title></head><body><h1>{Esc(device.Name)}</h1><ul>");
                foreach (Channel channel in CameraOf(device)?.Channels ?? new List<Channel>())
                {
                    html.Append(channel.Status == 1
                        ? $"<li><a href=\"{Esc(channel.FullStream)}\">{Esc(channel.ChannelName)}</a> (live)</li>"
                        : $"<li>{Esc(channel.ChannelName)} (off)</li>");
                }
                html.Append("</ul></body></html>");
                return Results.Content(html.ToString(), "text/html; charset=utf-8");
            }
        }

        // A live channel's video: YUV4MPEG2 (raw I420 frames) drawn here, a bar sweeping across a
        // gradient, sent at 5 frames a second until the channel goes off or the client leaves.
        public async Task Stream(HttpContext context, int asset, int channel)
        {
            if (!IsLive(asset, channel))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "video/x-yuv4mpeg";
            using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, mStopping);
            byte[] header = Encoding.ASCII.GetBytes($"YUV4MPEG2 W{FrameWidth} H{FrameHeight} F{FramesPerSecond}:1 Ip A1:1 C420jpeg\n");
            byte[] frameTag = Encoding.ASCII.GetBytes("FRAME\n");
            byte[] frame = new byte[FrameWidth * FrameHeight * 3 / 2];
            try
            {
                await context.Response.Body.WriteAsync(header, stop.Token);
                for (int n = 0; IsLive(asset, channel); n++)
                {
                    DrawFrame(frame, n, channel);
                    await context.Response.Body.WriteAsync(frameTag, stop.Token);
                    await context.Response.Body.WriteAsync(frame, stop.Token);
                    await context.Response.Body.FlushAsync(stop.Token);
                    await Task.Delay(1000 / FramesPerSecond, stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private static void DrawFrame(byte[] frame, int n, int channel)
        {
            int bar = n * 4 % FrameWidth;
            for (int y = 0; y < FrameHeight; y++)
            {
                for (int x = 0; x < FrameWidth; x++)
                {
                    frame[y * FrameWidth + x] = (byte)(x >= bar && x < bar + 12 ? 235 : 16 + y * 200 / FrameHeight);
                }
            }
            int chroma = FrameWidth * FrameHeight / 4;
            Array.Fill(frame, (byte)(channel % 2 == 1 ? 160 : 96), FrameWidth * FrameHeight, chroma);
            Array.Fill(frame, (byte)(channel % 2 == 1 ? 96 : 160), FrameWidth * FrameHeight + chroma, chroma);
        }

        private bool IsLive(int asset, int channel)
        {
            lock (mState.Sync)
            {
                Device device = mState.Device(asset);
                return device != null && CameraOf(device)?.Channels.Any(c => c.CamID == channel && c.Status == 1) == true;
            }
        }

        // Runs work under the state's lock for the signed-in account the query names.
        private IResult Signed(HttpRequest r, Func<Account, IResult> work)
        {
            lock (mState.Sync)
            {
                Account account = SignedIn(r);
                return account == null ? NoSession() : work(account);
            }
        }

        // The same, for one of the account's devices, named by the query key.
        private IResult ForDevice(HttpRequest r, string key, Func<Account, Device, IResult> work)
        {
            return Signed(r, account =>
            {
                Device device = DeviceOf(account, Q(r, key));
                return device == null ? NoDevice() : work(account, device);
            });
        }

        private Account SignedIn(HttpRequest r)
        {
            string session = Q(r, "SessionID");
            if (session != null && int.TryParse(Q(r, "AccountID"), out int accountId)
                && mState.Sessions.TryGetValue(session, out int owner) && owner == accountId)
            {
                return mState.Account(accountId);
            }
            return null;
        }

        private Device DeviceOf(Account account, string dbId)
        {
            return mState.DevicesOf(account.AccountID).FirstOrDefault(d => d.DbID.ToString(CultureInfo.InvariantCulture) == dbId);
        }

        private List<Command> CommandsOf(Device device)
        {
            return mState.Commands.TryGetValue(device.DbID, out List<Command> commands) ? commands : new List<Command>();
        }

        private Camera CameraOf(Device device)
        {
            return device.IsCamera && mState.Cameras.TryGetValue(device.DbID, out Camera camera) ? camera : null;
        }

        // A value from the query, else from the form body (where the app sends passwords).
        private static string Q(HttpRequest r, string key)
        {
            if (r.Query.TryGetValue(key, out var value) || (r.HasFormContentType && r.Form.TryGetValue(key, out value)))
            {
                return value.ToString();
            }
            return null;
        }

        private static double Number(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        }

        private static string BaseUrl(HttpRequest r)
        {
            return $"{r.Scheme}://{r.Host}/";
        }

        private static string Esc(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text ?? "");
        }

        private static async Task<T> Body<T>(HttpRequest r) where T : class
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<T>(r.Body, Wire.Options);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Serialised at once, under the caller's lock.
        private static IResult Json(object value)
        {
            return Results.Text(JsonSerializer.Serialize(value, Wire.Options), "application/json; charset=utf-8");
        }

        private static IResult NoSession()
        {
            return Results.Text("Invalid session", "text/plain", statusCode: 401);
        }

        private static IResult NoDevice()
        {
            return Results.Text("Unknown device", "text/plain", statusCode: 404);
        }
    }

    // The body of UpdateDevice.
    internal sealed class DeviceSettings
    {
        public string Name { get; set; }
        public double TimeOffset { get; set; }
        public bool DSTEnabled { get; set; }
        public string IconName { get; set; }
        public int LowBatteryLevel { get; set; }
        public string Notes { get; set; }
        public JsonObject AlertContacts { get; set; }
        public int MaxSpeed { get; set; }
    }
}
