/*
 * Drives a Chrome page over a DevTools Protocol WebSocket. Commands are sent as JSON with
 * increasing ids, and a background receive loop matches each response to its waiting task through
 * a shared pending map. The same loop raises events for JavaScript dialogs and adds up the network
 * bytes Chrome reports. ConnectAsync must run before any other call, because only the loop it
 * starts can complete commands. Helpers built on SendCommandAsync evaluate scripts, click, fill
 * file inputs, navigate, recycle the page, release retained data and show or minimize the window.
 * Dispose cancels the loop and fails every command still waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// One instance owns one socket and one receive loop, and is single-use: after Dispose or a
    /// dropped connection a new client has to be constructed.
    /// </summary>
    internal sealed class CdpClient : IDisposable
    {
        // 악성/오작동 주소가 단일 JSON 메시지로 메모리를 소진하지 못하도록 명시적 수신 프레임 한도를 둔다.
        private const int MaximumJsonBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Every Runtime.evaluate call tags its results with this group, so one
        /// Runtime.releaseObjectGroup call in ClearSensitiveRuntimeDataAsync or RecyclePageAsync
        /// frees them all.
        /// </summary>
        private const string EvaluationObjectGroup = "ItemManiaAutoRelist.Evaluations";
        private readonly Uri _webSocketUri;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Command id to waiting task. An entry is removed by whichever comes first: the matching
        /// response in HandleMessage, the 20-second timeout, a send failure, or FailPending.
        /// TryRemove means only one of these ever completes a given task.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> _pending =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        /// <summary>
        /// ClientWebSocket allows only one send at a time, so every outgoing message goes through
        /// this one-slot gate, including dialog accepts started from the receive loop.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Owned by the client rather than any caller. It keeps the receive loop and background
        /// dialog accepts running until Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private Task _receiveTask;
        /// <summary>
        /// Incremented with Interlocked before use, so the first command gets id 1 and concurrent
        /// callers never share an id.
        /// </summary>
        private int _nextId;
        private bool _disposed;
        /// <summary>
        /// Volatile because the receive-loop thread reads it while other threads may set it.
        /// </summary>
        private volatile bool _autoAcceptDialogs;
        /// <summary>
        /// Starts true, so plain alert dialogs are accepted even while AutoAcceptDialogs is false;
        /// other dialog types wait for the caller.
        /// </summary>
        private volatile bool _autoAcceptInformationalAlerts = true;
        /// <summary>
        /// UTC tick time before which TryDismissInformationalPopupAsync returns without checking
        /// the page.
        /// </summary>
        private long _nextInformationalPopupCheckUtcTicks;
        /// <summary>
        /// Changed only by Interlocked.Add on the receive thread and read with Interlocked.Read.
        /// </summary>
        private long _networkReceivedBytes;

        internal bool AutoAcceptDialogs
        {
            get { return _autoAcceptDialogs; }
            set { _autoAcceptDialogs = value; }
        }

        internal bool IsConnected
        {
            // Reflects only the socket state, so it can still be true briefly after Chrome has
            // closed the page.
            get { return _socket.State == WebSocketState.Open; }
        }

        internal long NetworkReceivedBytes
        {
            get
            {
                // Clamped so callers never see a negative total.
                return Math.Max(0L, Interlocked.Read(ref _networkReceivedBytes));
            }
        }

        /// <summary>
        /// Raised on the receive-loop thread with the dialog type and message, before any automatic
        /// accept is sent.
        /// </summary>
        internal event Action<string, string> DialogOpened;
        internal event Action<string> InformationalPopupDismissed;

        /// <summary>
        /// The address check is delegated to ChromeLauncher; a rejected address throws
        /// ArgumentException before any socket work starts.
        /// </summary>
        internal CdpClient(string webSocketUrl)
        {
            if (!ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl(webSocketUrl))
            {
                throw new ArgumentException("Chrome 디버깅 연결 주소가 안전한 로컬 주소가 아닙니다.", "webSocketUrl");
            }

            _webSocketUri = new Uri(webSocketUrl);
            // Matches the receive frame limit, so the serializer accepts any message the receive
            // loop let through.
            _serializer.MaxJsonLength = MaximumJsonBytes;
            _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// Order matters: the receive loop must be running before the first command is sent, or no
        /// response would ever be read and the command would time out. A failing Network.enable is
        /// ignored, and NetworkReceivedBytes then simply stays at zero.
        /// </summary>
        internal async Task ConnectAsync(CancellationToken token)
        {
            await _socket.ConnectAsync(_webSocketUri, token);
            // Uses the lifetime token rather than the caller's token, so the loop outlives this
            // call.
            _receiveTask = Task.Run(delegate { return ReceiveLoopAsync(_lifetime.Token); });

            try
            {
                await SendCommandAsync("Network.enable", new Dictionary<string, object>(), token);
            }
            catch
            {
                // 네트워크 수신량 집계는 선택 기능이다.
            }
        }

        /// <summary>
        /// Every failure is swallowed, including cancellation, because Chrome usually drops the
        /// connection while it handles the close.
        /// </summary>
        internal async Task CloseBrowserAsync(CancellationToken token)
        {
            try
            {
                await SendCommandAsync("Browser.close", new Dictionary<string, object>(), token);
            }
            catch
            {
                // 연결이 이미 닫힌 경우가 종료 완료 조건이다.
            }
        }

        /// <summary>
        /// Used for dialogs left open because neither automatic rule applied; any error, such as no
        /// dialog being open, is ignored.
        /// </summary>
        internal async Task TryAcceptDialogAsync(CancellationToken token)
        {
            try
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters["accept"] = true;
                await SendCommandAsync("Page.handleJavaScriptDialog", parameters, token);
            }
            catch
            {
                // 다이얼로그가 이미 사라진 경우 무시한다.
            }
        }

        /// <summary>
        /// Dismiss only a visible page prompt whose controls make it unmistakably informational;
        /// prompts offering deletion, registration, submission or logout are left alone.
        /// </summary>
        internal async Task TryDismissInformationalPopupAsync(CancellationToken token)
        {
            // Nothing is checked while disconnected, and the throttle time is left unchanged.
            if (!IsConnected)
            {
                return;
            }

            // Throttle: at most one page scan per 350 ms. For example, calls at 0, 100 and 400 ms
            // scan at 0, skip at 100 (before 350) and scan again at 400.
            long now = DateTime.UtcNow.Ticks;
            long scheduled = Interlocked.Read(ref _nextInformationalPopupCheckUtcTicks);
            if (now < scheduled)
            {
                return;
            }

            Interlocked.Exchange(ref _nextInformationalPopupCheckUtcTicks, now + TimeSpan.FromMilliseconds(350).Ticks);
            // The script walks visible dialog-like panels, each only once. In each panel it
            // gathers the visible, enabled controls that have a label. If any label matches the
            // risky patterns, that panel is skipped. A panel is clicked only when exactly one
            // control carries a fixed informational label such as ok. The script returns that
            // control's label, a fallback label, or an empty string when nothing was clicked.
            const string script =
                "(function(){" +
                "function visible(n){if(!n)return false;var s=window.getComputedStyle(n);return s.display!=='none'&&s.visibility!=='hidden'&&s.opacity!=='0'&&n.getClientRects().length>0;}" +
                "function text(n){return String(n&&(n.innerText||n.textContent||n.value||n.getAttribute('aria-label')||'')||'').replace(/\\s+/g,' ').trim();}" +
                "function risky(v){return /^(?:예|아니오|취소|삭제|등록|접수|로그아웃|계속)$/i.test(v)||/(?:삭제|등록|접수|로그아웃)/.test(v);}" +
                "function informational(v){return v==='확인'||/^ok$/i.test(v)||v==='닫기';}" +
                "var panels=document.querySelectorAll('[role=alertdialog],[role=dialog],.modal,.ui-dialog,.layer,.popup,.alert,[class*=modal],[class*=layer],[class*=popup],[class*=alert]');" +
                "var seen=[];for(var i=0;i<panels.length;i++){var panel=panels[i];if(!visible(panel)||seen.indexOf(panel)>=0)continue;seen.push(panel);" +
                "var controls=panel.querySelectorAll('button,a,input[type=button],input[type=submit]');var positive=[];var hasRisk=false;" +
                "for(var j=0;j<controls.length;j++){var control=controls[j];if(!visible(control)||control.disabled)continue;var label=text(control);if(!label)continue;" +
                "if(risky(label)){hasRisk=true;break;}if(informational(label)){positive.push(control);}}" +
                "if(!hasRisk&&positive.length===1){var button=positive[0];try{button.focus();}catch(e){}button.click();return text(button)||'확인';}}" +
                "return '';})()";
            try
            {
                // A non-empty result means a control was really clicked, so only then are
                // listeners told.
                string dismissLabel = await EvaluateStringAsync(script, token);
                if (!String.IsNullOrWhiteSpace(dismissLabel))
                {
                    Action<string> handler = InformationalPopupDismissed;
                    if (handler != null)
                    {
                        handler(dismissLabel);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation still propagates; every other failure is dropped so polling loops
                // such as WaitForConditionAsync keep going.
                throw;
            }
            catch
            {
                // Popup handling is opportunistic and must never interrupt the owned operation.
            }
        }

        /// <summary>
        /// Returns false instead of throwing for any non-cancellation failure, including a missing
        /// windowId. When showing, the window is first set to the normal state in its own call and
        /// then moved and sized in a second call, so the state change and the position are never
        /// sent together.
        /// </summary>
        internal async Task<bool> SetWindowVisibilityAsync(bool visible, CancellationToken token, bool moveToVisibleBounds = true)
        {
            try
            {
                // Sent with no targetId, so Chrome answers for the target this socket is attached
                // to.
                Dictionary<string, object> result = GetDictionary(await SendCommandAsync("Browser.getWindowForTarget", new Dictionary<string, object>(), token), "result");
                object windowIdValue;
                if (!result.TryGetValue("windowId", out windowIdValue))
                {
                    return false;
                }

                // The serializer returns JSON numbers as boxed values, hence the conversion.
                int windowId = Convert.ToInt32(windowIdValue);
                if (visible)
                {
                    Dictionary<string, object> restoreParameters = new Dictionary<string, object>();
                    restoreParameters["windowId"] = windowId;
                    Dictionary<string, object> normalBounds = new Dictionary<string, object>();
                    normalBounds["windowState"] = "normal";
                    restoreParameters["bounds"] = normalBounds;
                    await SendCommandAsync("Browser.setWindowBounds", restoreParameters, token);
                    if (!moveToVisibleBounds)
                    {
                        // Callers that only want the window restored stop here and keep its
                        // current position and size.
                        return true;
                    }

                    Rectangle bounds = ChromeLauncher.GetVisibleWindowBounds();
                    Dictionary<string, object> boundsParameters = new Dictionary<string, object>();
                    boundsParameters["windowId"] = windowId;
                    Dictionary<string, object> movedBounds = new Dictionary<string, object>();
                    movedBounds["left"] = bounds.Left;
                    movedBounds["top"] = bounds.Top;
                    movedBounds["width"] = bounds.Width;
                    movedBounds["height"] = bounds.Height;
                    boundsParameters["bounds"] = movedBounds;
                    await SendCommandAsync("Browser.setWindowBounds", boundsParameters, token);
                }
                else
                {
                    Dictionary<string, object> minimizeParameters = new Dictionary<string, object>();
                    minimizeParameters["windowId"] = windowId;
                    Dictionary<string, object> minimizedBounds = new Dictionary<string, object>();
                    minimizedBounds["windowState"] = "minimized";
                    minimizeParameters["bounds"] = minimizedBounds;
                    await SendCommandAsync("Browser.setWindowBounds", minimizeParameters, token);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the whole response message, and callers pull out "result" themselves. For id 5
        /// the wire text is {"id":5,"method":...,"params":{...}}. A response carrying "error" fails
        /// the task with InvalidOperationException, and having no response within 20 seconds raises
        /// TimeoutException.
        /// </summary>
        internal async Task<Dictionary<string, object>> SendCommandAsync(string method, Dictionary<string, object> parameters, CancellationToken token)
        {
            if (!IsConnected)
            {
                throw new InvalidOperationException("Chrome 연결이 끊어졌습니다.");
            }

            int id = Interlocked.Increment(ref _nextId);
            TaskCompletionSource<Dictionary<string, object>> completion =
                new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before sending so that even an immediate response finds its entry.
            _pending[id] = completion;

            Dictionary<string, object> message = new Dictionary<string, object>();
            message["id"] = id;
            message["method"] = method;
            // Null parameters become an empty object, because the protocol expects params to be an
            // object.
            message["params"] = parameters ?? new Dictionary<string, object>();

            try
            {
                await SendJsonAsync(_serializer.Serialize(message), token);
                Task delay = Task.Delay(TimeSpan.FromSeconds(20), token);
                Task completed = await Task.WhenAny(completion.Task, delay);
                // After a timeout the entry is removed, so a late response finds no match in
                // HandleMessage and is dropped.
                if (completed != completion.Task)
                {
                    TaskCompletionSource<Dictionary<string, object>> removed;
                    _pending.TryRemove(id, out removed);
                    throw new TimeoutException(method + " 응답 시간이 초과되었습니다.");
                }

                // Awaiting again rethrows an error set by HandleMessage or FailPending directly,
                // without wrapping it in AggregateException.
                return await completion.Task;
            }
            catch
            {
                // Also runs when the send itself fails; removing an entry that is already gone
                // does nothing.
                TaskCompletionSource<Dictionary<string, object>> removed;
                _pending.TryRemove(id, out removed);
                throw;
            }
        }

        /// <summary>
        /// returnByValue makes Chrome send the result as JSON, and awaitPromise waits for a
        /// returned promise to settle. Any page exception is reported as one generic error without
        /// details. A result of undefined has no "value" key and comes back as null.
        /// </summary>
        internal async Task<object> EvaluateAsync(string expression, CancellationToken token)
        {
            Dictionary<string, object> response = GetDictionary(await SendCommandAsync("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", expression },
                { "returnByValue", true },
                { "awaitPromise", true },
                { "silent", true },
                { "objectGroup", EvaluationObjectGroup }
            }, token), "result");

            if (response.ContainsKey("exceptionDetails"))
            {
                throw new InvalidOperationException("페이지 스크립트 실행에 실패했습니다.");
            }

            Dictionary<string, object> inner = GetDictionary(response, "result");
            object value;
            return inner.TryGetValue("value", out value) ? value : null;
        }

        internal async Task<string> EvaluateStringAsync(string expression, CancellationToken token)
        {
            object value = await EvaluateAsync(expression, token);
            // Non-string results are converted by .NET, so a script returning true yields "True"
            // rather than "true".
            return value == null ? null : Convert.ToString(value);
        }

        /// <summary>
        /// Same as EvaluateAsync, but userGesture makes the page treat the script as
        /// user-activated, which matters for actions a page allows only after a click. A JSON null
        /// or undefined result yields null.
        /// </summary>
        internal async Task<string> EvaluateUserGestureStringAsync(string expression, CancellationToken token)
        {
            Dictionary<string, object> response = GetDictionary(await SendCommandAsync("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", expression },
                { "returnByValue", true },
                { "awaitPromise", true },
                { "silent", true },
                { "userGesture", true },
                { "objectGroup", EvaluationObjectGroup }
            }, token), "result");
            if (response.ContainsKey("exceptionDetails"))
            {
                throw new InvalidOperationException("사용자 클릭 제출 스크립트를 실행하지 못했습니다.");
            }
            Dictionary<string, object> inner = GetDictionary(response, "result");
            object value;
            return inner.TryGetValue("value", out value) && value != null ? Convert.ToString(value) : null;
        }

        /// <summary>
        /// Perform one explicitly targeted, trusted physical left click in the browser.
        /// Callers must validate semantics in the page immediately before this point.
        /// </summary>
        internal async Task<string> ClickElementPhysicallyAsync(string targetExpression, CancellationToken token)
        {
            // Problems with the target are reported as status strings rather than exceptions;
            // failures of the mouse commands themselves still throw.
            if (String.IsNullOrWhiteSpace(targetExpression))
            {
                return "missing-target-expression";
            }

            // targetExpression is pasted in as raw JavaScript and must evaluate to an element. The
            // script centers it in view and rejects it if it is disabled, hidden, or under 2
            // pixels in either dimension. It returns the viewport center, at least 1: a rect at
            // left 100, width 50, top 200, height 20 gives x 125 and y 210.
            string pointJson = await EvaluateStringAsync(
                "(function(){var node=(" + targetExpression + ");if(!node)return '';" +
                "try{node.scrollIntoView({block:'center',inline:'center'});}catch(e){}" +
                "var rect=node.getBoundingClientRect();var style=getComputedStyle(node);" +
                "if(node.disabled||style.display==='none'||style.visibility==='hidden'||rect.width<2||rect.height<2)return '';" +
                "return JSON.stringify({x:Math.max(1,rect.left+rect.width/2),y:Math.max(1,rect.top+rect.height/2),label:String(node.innerText||node.textContent||node.value||node.className||'').replace(/\\s+/g,' ').trim()});})()",
                token);
            if (String.IsNullOrWhiteSpace(pointJson))
            {
                return "target-not-visible";
            }

            Dictionary<string, object> point;
            try
            {
                point = _serializer.Deserialize<Dictionary<string, object>>(pointJson);
            }
            catch
            {
                return "target-point-read-failed";
            }

            object xValue;
            object yValue;
            if (point == null || !point.TryGetValue("x", out xValue) || !point.TryGetValue("y", out yValue))
            {
                return "target-point-missing";
            }

            // The deserializer may box these as int or decimal, so both are converted to double
            // for the mouse commands.
            double x = Convert.ToDouble(xValue);
            double y = Convert.ToDouble(yValue);
            // Hover first so stateful UI and browser event handlers observe a real pointer path.
            await SendCommandAsync("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                { "type", "mouseMoved" }, { "x", x }, { "y", y }, { "button", "none" }
            }, token);
            // Press and release use the same point and clickCount 1, so the browser sees a single
            // left click at the hovered position.
            await SendCommandAsync("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                { "type", "mousePressed" }, { "x", x }, { "y", y }, { "button", "left" }, { "clickCount", 1 }
            }, token);
            await SendCommandAsync("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                { "type", "mouseReleased" }, { "x", x }, { "y", y }, { "button", "left" }, { "clickCount", 1 }
            }, token);
            object label;
            // The label key is always present in the script's output but may be empty; "submit" is
            // used only when it is missing.
            return "physical-click:" + (point.TryGetValue("label", out label) ? Convert.ToString(label) : "submit");
        }

        /// <summary>
        /// Returns false for empty input, a missing document root, or no matching element. It
        /// returns true only when the page then confirms that the input holds at least one file.
        /// </summary>
        internal async Task<bool> SetFileInputFilesAsync(string selector, string[] files, CancellationToken token)
        {
            if (String.IsNullOrWhiteSpace(selector) || files == null || files.Length == 0)
            {
                return false;
            }

            // pierce lets the query reach into shadow roots and frames; depth 0 fetches only the
            // root node, which is all querySelector needs.
            Dictionary<string, object> root = GetDictionary(GetDictionary(await SendCommandAsync("DOM.getDocument", new Dictionary<string, object>
            {
                { "depth", 0 },
                { "pierce", true }
            }, token), "result"), "root");
            object rootNodeIdValue;
            if (!root.TryGetValue("nodeId", out rootNodeIdValue))
            {
                return false;
            }

            Dictionary<string, object> query = GetDictionary(await SendCommandAsync("DOM.querySelector", new Dictionary<string, object>
            {
                { "nodeId", Convert.ToInt32(rootNodeIdValue) },
                { "selector", selector }
            }, token), "result");
            object nodeIdValue;
            // Chrome reports no match as node id 0, which this check treats the same as a missing
            // key.
            if (!query.TryGetValue("nodeId", out nodeIdValue) || Convert.ToInt32(nodeIdValue) <= 0)
            {
                return false;
            }

            await SendCommandAsync("DOM.setFileInputFiles", new Dictionary<string, object>
            {
                { "nodeId", Convert.ToInt32(nodeIdValue) },
                { "files", files }
            }, token);

            // Serializing the selector yields a quoted, escaped JSON string that can be inserted
            // as a JavaScript string literal.
            string quotedSelector = _serializer.Serialize(selector);
            object result = await EvaluateAsync(
                "(function () {\n" +
                "    var input = document.querySelector(" + quotedSelector + ");\n" +
                "    return !!input && !!input.files &&\n" +
                "        input.files.length > 0;\n" +
                "})()", token);
            // Any result other than a boxed true, including null, counts as failure.
            return result is bool && (bool)result;
        }

        /// <summary>
        /// Navigate and, unless the fast path is requested, clear the navigation history afterwards.
        /// </summary>
        internal async Task NavigateAsync(string url, CancellationToken token, bool fastPath = false)
        {
            // Page.navigate returns once navigation starts, not when the page has loaded; callers
            // wait with WaitForConditionAsync.
            await SendCommandAsync("Page.navigate", new Dictionary<string, object>
            {
                { "url", url }
            }, token);

            if (fastPath)
            {
                return;
            }
            // A short pause before the history reset; a failed reset is ignored, and the fast path
            // skips both steps.
            await Task.Delay(100, token);
            await TrySendCommandAsync("Page.resetNavigationHistory", new Dictionary<string, object>(), token);
        }

        internal async Task PrepareForLongRunningUseAsync(CancellationToken token)
        {
            // Discard retained console entries and async stack traces so a long-running page
            // does not keep growing process memory.
            await TrySendCommandAsync("Runtime.discardConsoleEntries", new Dictionary<string, object>(), token);
            // maxDepth 0 turns off capture of async call stacks entirely.
            await TrySendCommandAsync("Runtime.setAsyncCallStackDepth", new Dictionary<string, object>
            {
                { "maxDepth", 0 }
            }, token);
        }

        /// <summary>
        /// Release retained JavaScript objects and ask Chrome to compact them. This is best-effort.
        /// </summary>
        internal async Task ClearSensitiveRuntimeDataAsync(CancellationToken token)
        {
            // All three commands are optional: a failure is ignored, but cancellation still stops
            // the sequence.
            await TrySendCommandAsync("Runtime.releaseObjectGroup", new Dictionary<string, object>
            {
                { "objectGroup", EvaluationObjectGroup }
            }, token);
            // This also removes completed console entries created by prior operations.
            await TrySendCommandAsync("Runtime.discardConsoleEntries", new Dictionary<string, object>(), token);
            await TrySendCommandAsync("HeapProfiler.collectGarbage", new Dictionary<string, object>(), token);
        }

        /// <summary>
        /// Ask Chrome to freeze the open page while idle and resume it when an operation is ready.
        /// Returns false when the Chrome version does not support it.
        /// </summary>
        internal async Task<bool> TrySetPageIdleResourceModeAsync(bool idle, CancellationToken token)
        {
            // Only a successful command returns true.
            try
            {
                await SendCommandAsync("Page.setWebLifecycleState", new Dictionary<string, object>
                {
                    { "state", idle ? "frozen" : "active" }
                }, token);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A failure that arrives after cancellation was requested, such as the timeout
                // path, is turned into cancellation instead of false, so callers stop rather than
                // treating the feature as unsupported.
                if (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
                return false;
            }
        }

        internal async Task RecyclePageAsync(string returnUrl, CancellationToken token)
        {
            // Move the same DevTools target off a potentially long listing flow, discard JavaScript
            // objects and retained console/stack state, then return without adding browser history.
            await SendCommandAsync("Page.navigate", new Dictionary<string, object>
            {
                { "url", "about:blank" }
            }, token);
            // The boolean is ignored, so cleanup and the return navigation go ahead even if
            // about:blank was not confirmed within 10 seconds.
            await WaitForConditionAsync("location.href === 'about:blank'", TimeSpan.FromSeconds(10), token);
            await TrySendCommandAsync("Runtime.releaseObjectGroup", new Dictionary<string, object>
            {
                { "objectGroup", EvaluationObjectGroup }
            }, token);
            await TrySendCommandAsync("Runtime.discardConsoleEntries", new Dictionary<string, object>(), token);
            await TrySendCommandAsync("Page.resetNavigationHistory", new Dictionary<string, object>(), token);
            await TrySendCommandAsync("HeapProfiler.collectGarbage", new Dictionary<string, object>(), token);
            // Not the fast path, so history is reset again after the return navigation.
            await NavigateAsync(returnUrl, token, false);
        }

        /// <summary>
        /// Lets optional cleanup steps fail on their own while cancellation still ends the whole
        /// sequence.
        /// </summary>
        private async Task TrySendCommandAsync(string method, Dictionary<string, object> parameters, CancellationToken token)
        {
            try
            {
                await SendCommandAsync(method, parameters, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // A browser target recycle remains correct if an optional cleanup command is unsupported.
            }
        }

        internal async Task<bool> WaitForConditionAsync(string condition, TimeSpan timeout, CancellationToken token)
        {
            // Defaults to polling every 300 ms.
            return await WaitForConditionAsync(condition, timeout, TimeSpan.FromMilliseconds(300), token);
        }

        /// <summary>
        /// A zero or negative timeout returns false without evaluating at all. The poll interval is
        /// at least 25 ms, so 10 ms becomes 25. The condition is wrapped so that a throwing
        /// expression counts as false, and evaluation errors are swallowed while the page context
        /// is replaced. Between polls a throttled informational-popup check runs, which may itself
        /// click a page button.
        /// </summary>
        internal async Task<bool> WaitForConditionAsync(string condition, TimeSpan timeout, TimeSpan pollInterval, CancellationToken token)
        {
            DateTime deadline = DateTime.UtcNow.Add(timeout);
            int pollMilliseconds = Math.Max(25, (int)Math.Round(pollInterval.TotalMilliseconds));
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    object result = await EvaluateAsync("(function(){ try { return !!(" + condition + "); } catch(e) { return false; } })()", token);
                    if (result is bool && (bool)result)
                    {
                        return true;
                    }
                }
                catch
                {
                    // 전환 중 실행 컨텍스트가 일시적으로 사라질 수 있다.
                }
                await TryDismissInformationalPopupAsync(token);
                await Task.Delay(pollMilliseconds, token);
            }
            return false;
        }

        private async Task SendJsonAsync(string json, CancellationToken token)
        {
            // The whole message goes out as one text frame, with endOfMessage set to true.
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            await _sendLock.WaitAsync(token);
            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        /// <summary>
        /// A 64 KiB buffer is reused, and frames are gathered until the end of each message. A
        /// close frame or an oversized message fails every pending command and aborts the socket.
        /// Cancellation exits quietly, since Dispose fails the pending commands itself.
        /// </summary>
        private async Task ReceiveLoopAsync(CancellationToken token)
        {
            byte[] buffer = new byte[64 * 1024];
            try
            {
                while (!token.IsCancellationRequested && _socket.State == WebSocketState.Open)
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                throw new WebSocketException("Chrome 연결이 종료되었습니다.");
                            }
                            // Checked before writing: with 16 MiB minus 10 bytes already stored, a
                            // further 64 KiB frame is rejected.
                            if (stream.Length + result.Count > MaximumJsonBytes)
                            {
                                throw new InvalidDataException("Chrome 응답이 안전 크기를 초과했습니다.");
                            }
                            stream.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);

                        // GetBuffer avoids copying the stream, so only the written length is
                        // decoded; the size limit keeps the cast within int.
                        string json = Encoding.UTF8.GetString(stream.GetBuffer(), 0, checked((int)stream.Length));
                        // Runs on the loop thread, so event handlers delay the reading of the next
                        // message until they return.
                        HandleMessage(json);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 의도된 종료는 오류 알림으로 취급하지 않는다.
            }
            catch (Exception exception)
            {
                FailPending(exception);
                try { _socket.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Unparsable messages are dropped. A message with an id is a response, while one with a
        /// method is an event. Only dialog-opening and network-data events are handled, and all
        /// others are ignored.
        /// </summary>
        private void HandleMessage(string json)
        {
            Dictionary<string, object> message;
            try
            {
                message = _serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return;
            }

            object idValue;
            if (message.TryGetValue("id", out idValue))
            {
                int id = Convert.ToInt32(idValue);
                TaskCompletionSource<Dictionary<string, object>> completion;
                // An id with no entry, for example after a timeout, is ignored.
                if (_pending.TryRemove(id, out completion))
                {
                    object error;
                    if (message.TryGetValue("error", out error))
                    {
                        completion.TrySetException(new InvalidOperationException(Convert.ToString(error)));
                    }
                    else
                    {
                        completion.TrySetResult(message);
                    }
                }
                return;
            }

            object methodValue;
            if (!message.TryGetValue("method", out methodValue))
            {
                return;
            }

            string method = Convert.ToString(methodValue);
            if (String.Equals(method, "Page.javascriptDialogOpening", StringComparison.Ordinal))
            {
                Dictionary<string, object> parameters = GetDictionary(message, "params");
                string dialogType = GetString(parameters, "type");
                string dialogMessage = GetString(parameters, "message");

                Action<string, string> handler = DialogOpened;
                if (handler != null)
                {
                    handler(dialogType, dialogMessage);
                }
                if (AutoAcceptDialogs ||
                    (_autoAcceptInformationalAlerts && String.Equals(dialogType, "alert", StringComparison.OrdinalIgnoreCase)))
                {
                    // Sent from another task, because awaiting the reply here would block the only
                    // loop that can read it.
                    AcceptDialogInBackground();
                }
            }
            else if (String.Equals(method, "Network.dataReceived", StringComparison.Ordinal))
            {
                object encodedValue;
                if (GetDictionary(message, "params").TryGetValue("encodedDataLength", out encodedValue) &&
                    encodedValue != null)
                {
                    try
                    {
                        // The reported value is rounded and negatives are clamped: 1500.4 adds
                        // 1500 and -3 adds nothing.
                        long bytes = Math.Max(0, checked((long)Math.Round(Convert.ToDouble(encodedValue))));
                        if (bytes > 0)
                        {
                            // Accumulates the encoded bytes Chrome reports as received over the network.
                            Interlocked.Add(ref _networkReceivedBytes, bytes);
                        }
                    }
                    catch
                    {
                        // Diagnostics only; malformed CDP metadata must never interrupt a run.
                    }
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: a failure, such as the dialog having already closed, is ignored, and
        /// Dispose cancels any accept still waiting.
        /// </summary>
        private void AcceptDialogInBackground()
        {
            Task.Run(async delegate
            {
                try
                {
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters["accept"] = true;
                    await SendCommandAsync("Page.handleJavaScriptDialog", parameters, _lifetime.Token);
                }
                catch
                {
                    // 다이얼로그가 이미 사라진 경우 무시한다.
                }
            });
        }

        private void FailPending(Exception exception)
        {
            // ConcurrentDictionary tolerates removal during enumeration, and TryRemove ensures a
            // task that a response is completing at the same moment is not failed as well.
            foreach (KeyValuePair<int, TaskCompletionSource<Dictionary<string, object>>> pair in _pending)
            {
                TaskCompletionSource<Dictionary<string, object>> completion;
                if (_pending.TryRemove(pair.Key, out completion))
                {
                    completion.TrySetException(exception);
                }
            }
        }

        /// <summary>
        /// Returns a fresh empty dictionary for a null source or a missing, null or non-object
        /// value, so chained lookups never see null.
        /// </summary>
        private static Dictionary<string, object> GetDictionary(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary != null && dictionary.TryGetValue(key, out value))
            {
                Dictionary<string, object> typed = value as Dictionary<string, object>;
                if (typed != null)
                {
                    return typed;
                }
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Missing or null values become an empty string rather than null.
        /// </summary>
        private static string GetString(Dictionary<string, object> dictionary, string key)
        {
            object value;
            if (dictionary == null || !dictionary.TryGetValue(key, out value) || value == null)
            {
                return "";
            }
            return Convert.ToString(value);
        }

        public void Dispose()
        {
            // Repeat calls do nothing.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Cancelled before the socket is aborted, so the receive loop and background accepts
            // stop on the lifetime token.
            _lifetime.Cancel();
            try
            {
                _socket.Abort();
                _socket.Dispose();
            }
            catch
            {
            }
            // Anything still waiting fails with ObjectDisposedException unless the receive loop
            // has already failed it.
            FailPending(new ObjectDisposedException("CdpClient"));
            _sendLock.Dispose();
            _lifetime.Dispose();
        }
    }

    /// <summary>
    /// Carries no message or data; only its type distinguishes it.
    /// </summary>
    internal sealed class LoginRequiredException : Exception
    {
        public LoginRequiredException() { }
    }

    /// <summary>
    /// Carries no message or data; only its type distinguishes it.
    /// </summary>
    internal sealed class VpnReconnectRequiredException : Exception
    {
        public VpnReconnectRequiredException() { }
    }

    internal sealed class ProactiveMemoryRestartException : Exception
    {
        /// <summary>
        /// A null reason becomes an empty message.
        /// </summary>
        internal ProactiveMemoryRestartException(string reason) : base(reason ?? "") { }
    }
}
