/*
 * Two button handlers run detection over the ePol items shown in VencidosDataGrid, each through an
 * async void state machine. A handler seeds its state machine with the window and state -1, then
 * starts it. On first entry MoveNext loads the stored data from _vencidosStore and sets aside the
 * items of the other kind, split by IsTarefaPendente. It then clears the grid and hands a
 * closure's detection method to ExecuteOperationAsync, together with a history record and the stop
 * button. The closure opens the browser and the ePol automation, queries _vencidosService and
 * passes the result with the set-aside items to AplicarDeteccaoVencidos; on any failure it refills
 * the grid and rethrows.
 */
namespace SolvaLio
{
    public partial class MainWindow : System.Windows.Window
    {
        private partial struct DetectarTarefasStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Runs once per entry. State -1 is the first entry: it builds the record and starts
            /// the operation. State 0 means the awaited operation has finished and only its result
            /// remains to collect. Every path ends at state -2, with SetResult or, if anything
            /// threw, SetException.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                MainWindow window = this.window;
                try
                {
                    MainWindow.DetectarTarefasClosure closure;
                    SolvaLio.Models.OperationHistoryRecord record;
                    SolvaLio.Models.EpolVencidosData data;
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    // The handler starts the machine at -1, so any state other than 0 takes the
                    // first-entry branch.
                    if (currentState != 0)
                    {
                        closure = new MainWindow.DetectarTarefasClosure();
                        closure.window = this.window;
                        record = new SolvaLio.Models.OperationHistoryRecord()
                        {
                            OperationType = "ePol Tarefas",
                            Observation = "Iniciando detecção automática de tarefas pendentes."
                        };
                        // Load may return null, or data whose Items is null; both cases end with
                        // an empty set-aside list below.
                        data = window._vencidosStore.Load();
                        System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existing;
                        if (data == null)
                        {
                            existing = null;
                        }
                        else
                        {
                            System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> items = data.Items;
                            if (items == null)
                            {
                                existing = null;
                            }
                            else
                            {
                                // Keeps only items whose IsTarefaPendente is false. With stored
                                // items A (pending task), B and C, the closure receives B and C.
                                existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, (SolvaLio.Models.EpolVencidoItem i) =>
                                {
                                    return !i.IsTarefaPendente;
                                }));
                            }
                        }
                        if (existing == null)
                        {
                            existing = new System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem>();
                        }
                        // The list lives in the closure because the detection delegate runs later,
                        // inside ExecuteOperationAsync.
                        closure.existingVencidos = existing;
                        // The grid is emptied before the run starts; if detection throws, the
                        // closure's catch block reloads it from the store.
                        window.VencidosDataGrid.ItemsSource = null;
                        // The bound method closure.DetectarTarefasAsync becomes a delegate taking
                        // the CancellationToken that ExecuteOperationAsync supplies.
                        awaiter = window.ExecuteOperationAsync(SolvaLio.Models.RobotState.Moving, window.VencidosStopButton, record, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult>>(closure.DetectarTarefasAsync)).GetAwaiter();
                        // If the operation is still running, state 0 and the awaiter are saved and
                        // control returns to the click handler; the builder calls MoveNext again
                        // on completion.
                        if (!awaiter.IsCompleted)
                        {
                            currentState = 0;
                            state = 0;
                            this.awaiter = awaiter;
                            // Passing ref this lets the builder resume this same state machine
                            // rather than a copy of the struct.
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // Resume path: the saved awaiter is taken back and the field is reset, so
                        // the finished task is no longer held; -1 marks the machine as running
                        // again.
                        awaiter = this.awaiter;
                        this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        currentState = -1;
                        state = -1;
                    }
                    // GetResult rethrows any failure of the operation into the catch below; the
                    // result itself is not used.
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    // -2 marks the machine finished. For an async void builder, SetException
                    // raises the exception on the captured synchronization context instead of
                    // returning it to a caller.
                    state = -2;
                    builder.SetException(ex);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            /// <summary>
            /// The builder calls this when it moves the state machine to the heap; forwarding keeps
            /// the builder bound to that copy.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Auto layout lets the runtime order these fields as it chooses.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct DetectarVencidosStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running, 0 while waiting on ExecuteOperationAsync, -2 once finished.
            /// </summary>
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainWindow window;
            /// <summary>
            /// Holds a value only between a suspension and the following resume.
            /// </summary>
            private System.Runtime.CompilerServices.TaskAwaiter awaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                MainWindow window = this.window;
                try
                {
                    MainWindow.DetectarVencidosClosure closure;
                    SolvaLio.Models.OperationHistoryRecord record;
                    SolvaLio.Models.EpolVencidosData data;
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        closure = new MainWindow.DetectarVencidosClosure();
                        closure.window = this.window;
                        record = new SolvaLio.Models.OperationHistoryRecord()
                        {
                            OperationType = "ePol Vencidos",
                            Observation = "Iniciando detecção automática de vencidos."
                        };
                        // Same null handling as in the task run: a missing store or null Items
                        // yields an empty list.
                        data = window._vencidosStore.Load();
                        System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existing;
                        if (data == null)
                        {
                            existing = null;
                        }
                        else
                        {
                            System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> items = data.Items;
                            if (items == null)
                            {
                                existing = null;
                            }
                            else
                            {
                                // The filter of the task run inverted: only pending tasks are
                                // kept, so this run carries them over while it detects the other
                                // items.
                                existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, (SolvaLio.Models.EpolVencidoItem i) =>
                                {
                                    return i.IsTarefaPendente;
                                }));
                            }
                        }
                        if (existing == null)
                        {
                            existing = new System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem>();
                        }
                        closure.existingTasks = existing;
                        // Cleared before the run, as in the task run; DetectarVencidosAsync
                        // restores it on failure.
                        window.VencidosDataGrid.ItemsSource = null;
                        // Same state, button and callback shape as the task run; only the record
                        // and the closure method differ.
                        awaiter = window.ExecuteOperationAsync(SolvaLio.Models.RobotState.Moving, window.VencidosStopButton, record, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult>>(closure.DetectarVencidosAsync)).GetAwaiter();
                        // Suspends exactly as in DetectarTarefasStateMachine, storing state 0 and
                        // the awaiter.
                        if (!awaiter.IsCompleted)
                        {
                            currentState = 0;
                            state = 0;
                            this.awaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = this.awaiter;
                        this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        currentState = -1;
                        state = -1;
                    }
                    // Any exception from the operation surfaces here and is passed to
                    // SetException.
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    state = -2;
                    builder.SetException(ex);
                    return;
                }
                state = -2;
                builder.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct DetectarTarefasStateMachine
        {
            /// <summary>
            /// Fields of DetectarTarefasStateMachine, with the same meanings as those of
            /// DetectarVencidosStateMachine.
            /// </summary>
            public int state;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;
            public MainWindow window;
            private System.Runtime.CompilerServices.TaskAwaiter awaiter;
        }

        /// <summary>
        /// Closure of the task run: detects the ePol2 pending tasks and saves them next to the
        /// overdue items kept aside by DetectarTarefasStateMachine.
        /// </summary>
        private sealed class DetectarTarefasClosure
        {
            /// <summary>
            /// Set by the state machine before the delegate is built; null! only silences the
            /// nullable warning.
            /// </summary>
            public MainWindow window = null!;
            /// <summary>
            /// Never null when the run starts, because the state machine substitutes an empty list.
            /// </summary>
            public System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existingVencidos = null!;

            internal async System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult> DetectarTarefasAsync(System.Threading.CancellationToken token)
            {
                try
                {
                    // The two helpers are awaited in order: the automation step needs the browser
                    // window returned by the first.
                    SolvaLio.BrowserWindow browser = await window.EnsureBrowserWindowAsync();
                    SolvaLio.Services.IBrowserAutomationService executor = await window.EnsureEpolTarefasAutomationAsync(browser, token);
                    // Pending tasks are read with the TaskRules from settings, and the operation's
                    // token is passed along.
                    SolvaLio.Models.EpolVencidosResultado resultado = await window._vencidosService.ObterTarefasPendentesAsync(executor, window._settings.TaskRules, token);
                    // The label text is passed with the result, and AplicarDeteccaoVencidos
                    // combines the result with the set-aside items into the value returned to
                    // ExecuteOperationAsync.
                    return window.AplicarDeteccaoVencidos(resultado, existingVencidos, "tarefa(s) pendente(s)");
                }
                catch
                {
                    // The run cleared the grid; a detection that never ran shows the stored items again.
                    window.CarregarVencidosNaTela();
                    // A bare throw keeps the original exception and stack, including a
                    // cancellation, so ExecuteOperationAsync and the state machine still see the
                    // failure.
                    throw;
                }
            }
        }

        /// <summary>
        /// Closure of the overdue run: detects the overdue cases of "Meus Casos" and saves them
        /// next to the pending tasks kept aside by DetectarVencidosStateMachine.
        /// </summary>
        private sealed class DetectarVencidosClosure
        {
            /// <summary>
            /// Set by DetectarVencidosStateMachine before the delegate is created.
            /// </summary>
            public MainWindow window = null!;
            /// <summary>
            /// Only items with IsTarefaPendente true; the state machine substitutes an empty list
            /// for none.
            /// </summary>
            public System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existingTasks = null!;

            /// <summary>
            /// Same shape as DetectarTarefasAsync, but the service call takes no TaskRules.
            /// </summary>
            internal async System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult> DetectarVencidosAsync(System.Threading.CancellationToken token)
            {
                try
                {
                    // The ePol home tab that the task run uses also lists "Meus Casos".
                    SolvaLio.Services.IBrowserAutomationService executor = await window.EnsureEpolTarefasAutomationAsync(await window.EnsureBrowserWindowAsync(), token);
                    // Only the executor and the token are needed to read the overdue items.
                    SolvaLio.Models.EpolVencidosResultado resultado = await window._vencidosService.ObterProcedimentosVencidosAsync(executor, token);
                    // The set-aside tasks go in with the new result, so AplicarDeteccaoVencidos
                    // can keep both kinds in the stored data.
                    return window.AplicarDeteccaoVencidos(resultado, existingTasks, "procedimento(s) vencido(s)");
                }
                catch
                {
                    // As in the task run: the stored items come back to the cleared grid.
                    window.CarregarVencidosNaTela();
                    // Rethrown after the grid reload, so the failure still reaches the operation
                    // and the state machine.
                    throw;
                }
            }
        }

        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.DetectarTarefasStateMachine))]
        private void DetectarTarefas_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The struct starts out on the stack. Start runs MoveNext synchronously up to the
            // first incomplete await, so the grid is cleared before the handler returns.
            MainWindow.DetectarTarefasStateMachine stateMachine = default(MainWindow.DetectarTarefasStateMachine);
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.window = this;
            // -1 selects the first-entry branch of MoveNext.
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
        }

        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.DetectarVencidosStateMachine))]
        private void DetectarVencidos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Same startup as DetectarTarefas_Click, for the overdue state machine.
            MainWindow.DetectarVencidosStateMachine stateMachine = default(MainWindow.DetectarVencidosStateMachine);
            stateMachine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.window = this;
            stateMachine.state = -1;
            // The handler returns as soon as MoveNext first suspends or finishes; later failures
            // surface through the builder, not here.
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// Holds the values of one cota ministerial run that its checkpoint records: a PJe document
        /// id, the ePol number, a deadline in days, the current stage and a PDF path.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CotaMinisterialProgresso
        {
            public string documentoPjeId;
            /// <summary>
            /// The struct carries the window along with the run's values.
            /// </summary>
            public MainWindow window;
            /// <summary>
            /// The request the run works from, stored beside the values taken from it.
            /// </summary>
            public SolvaLio.Models.SyncManifestacaoEpolRequest req;
            public string numeroEpol;
            public int prazoDias;
            public string etapaAtual;
            public string pdfPath;
        }

        /// <summary>
        /// The same for an arquivamento run, but without prazoDias. It adds the ePol case type and a
        /// flag marking that the ePol update may be skipped.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ArquivamentoProgresso
        {
            /// <summary>
            /// Shares documentoPjeId, window, req, numeroEpol, etapaAtual and pdfPath with
            /// CotaMinisterialProgresso.
            /// </summary>
            public string documentoPjeId;
            public MainWindow window;
            public SolvaLio.Models.SyncManifestacaoEpolRequest req;
            public string numeroEpol;
            public string etapaAtual;
            public string pdfPath;
            public string tipoCasoEpol;
            /// <summary>
            /// Nothing in this struct acts on the flag; it only records it.
            /// </summary>
            public bool dispensaAtualizacaoEpol;
        }
    }
}
