namespace SolvaLio
{
    public partial class MainWindow : System.Windows.Window
    {
        private partial struct jz : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Runs the "ePol Tarefas" detection. Stored items that are not pending tasks are kept
            /// aside before the run, so a task scan does not discard overdue items saved earlier.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                // State 0 means resuming after the operation's await; any other value starts a
                // fresh run.
                int currentState = bzy;
                MainWindow window = caa;
                try
                {
                    // The closure carries the window and the preserved items into the delegate
                    // handed to ExecuteOperationAsync.
                    MainWindow.hh closure;
                    SolvaLio.Models.OperationHistoryRecord record;
                    SolvaLio.Models.EpolVencidosData data;
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        closure = new MainWindow.hh();
                        closure.bqq = caa;
                        record = new SolvaLio.Models.OperationHistoryRecord()
                        {
                            OperationType = "ePol Tarefas",
                            Observation = "Iniciando detecção automática de tarefas pendentes."
                        };
                        data = window._vencidosStore.Load();
                        MainWindow.hh target = closure;
                        System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existing;
                        // A missing store file and a null Items list both lead to an empty
                        // preserved list, never null.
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
                                // Keeps only the other kind of item, the overdue entries. The
                                // pending tasks themselves are left out because this run detects
                                // them again.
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
                        target.existingVencidos = existing;
                        // Clears the grid before the run so rows from an earlier scan are not
                        // shown while detection is in progress.
                        window.VencidosDataGrid.ItemsSource = null;
                        // VencidosStopButton is passed so the user can cancel; the delegate
                        // receives the operation's CancellationToken.
                        awaiter = window.ExecuteOperationAsync(SolvaLio.Models.RobotState.Moving, window.VencidosStopButton, record, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult>>(closure.bqr)).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // The state is saved before the awaiter is registered, so a
                            // continuation that runs at once resumes in the right branch.
                            currentState = 0;
                            bzy = 0;
                            cab = awaiter;
                            bzz.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = cab;
                        // The stored awaiter is reset so the finished task is not kept alive by
                        // the state machine.
                        cab = default(System.Runtime.CompilerServices.TaskAwaiter);
                        currentState = -1;
                        bzy = -1;
                    }
                    // Rethrows any failure or cancellation from the operation, which then reaches
                    // SetException below.
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    // -2 marks the machine as finished, whether it succeeded or failed.
                    bzy = -2;
                    bzz.SetException(ex);
                    return;
                }
                bzy = -2;
                bzz.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                bzz.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct kb : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            public int cag;
            /// <summary>
            /// AsyncVoidMethodBuilder means the caller cannot await this run. Exceptions go to
            /// SetException rather than back to the caller.
            /// </summary>
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder cah;
            public MainWindow cai;
            private System.Runtime.CompilerServices.TaskAwaiter caj;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int currentState = cag;
                MainWindow window = cai;
                try
                {
                    MainWindow.hj closure;
                    SolvaLio.Models.OperationHistoryRecord record;
                    SolvaLio.Models.EpolVencidosData data;
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        closure = new MainWindow.hj();
                        closure.bqu = cai;
                        record = new SolvaLio.Models.OperationHistoryRecord()
                        {
                            OperationType = "ePol Vencidos",
                            Observation = "Iniciando detecção automática de vencidos."
                        };
                        data = window._vencidosStore.Load();
                        MainWindow.hj target = closure;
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
                                // Keeps the pending tasks from the store, so an overdue-item scan
                                // does not drop them. The old overdue items are left out because
                                // this run detects them again.
                                existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(items, (SolvaLio.Models.EpolVencidoItem i) =>
                                {
                                    return i.IsTarefaPendente;
                                }));
                            }
                        }
                        // Null data or a null Items list gives an empty preserved list.
                        if (existing == null)
                        {
                            existing = new System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem>();
                        }
                        target.existingTasks = existing;
                        // Both runs share VencidosDataGrid and VencidosStopButton, so their output
                        // goes to one list and either run is stopped from the same control.
                        window.VencidosDataGrid.ItemsSource = null;
                        awaiter = window.ExecuteOperationAsync(SolvaLio.Models.RobotState.Moving, window.VencidosStopButton, record, new System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult>>(closure.bqv)).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // The state is stored before registration, as in the task run.
                            currentState = 0;
                            cag = 0;
                            caj = awaiter;
                            cah.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = caj;
                        caj = default(System.Runtime.CompilerServices.TaskAwaiter);
                        currentState = -1;
                        cag = -1;
                    }
                    // A failure inside the operation surfaces here and is passed to the builder.
                    awaiter.GetResult();
                }
                catch (System.Exception ex)
                {
                    cag = -2;
                    cah.SetException(ex);
                    return;
                }
                cag = -2;
                cah.SetResult();
            }
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                cah.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct jz
        {
            public int bzy;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder bzz;
            public MainWindow caa;
            private System.Runtime.CompilerServices.TaskAwaiter cab;
        }

        /// <summary>
        /// Closure of the task run: detects the ePol2 pending tasks and saves them next to the
        /// overdue items kept aside by jz.
        /// </summary>
        private sealed class hh
        {
            public MainWindow bqq = null!;
            public System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existingVencidos = null!;

            internal async System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult> bqr(System.Threading.CancellationToken token)
            {
                try
                {
                    SolvaLio.BrowserWindow browser = await bqq.EnsureBrowserWindowAsync();
                    SolvaLio.Services.IBrowserAutomationService executor = await bqq.EnsureEpolTarefasAutomationAsync(browser, token);
                    SolvaLio.Models.EpolVencidosResultado resultado = await bqq._vencidosService.ObterTarefasPendentesAsync(executor, bqq._settings.TaskRules, token);
                    return bqq.AplicarDeteccaoVencidos(resultado, existingVencidos, "tarefa(s) pendente(s)");
                }
                catch
                {
                    // The run cleared the grid; a detection that never ran shows the stored items again.
                    bqq.CarregarVencidosNaTela();
                    throw;
                }
            }
        }

        /// <summary>
        /// Closure of the overdue run: detects the overdue cases of "Meus Casos" and saves them
        /// next to the pending tasks kept aside by kb.
        /// </summary>
        private sealed class hj
        {
            public MainWindow bqu = null!;
            public System.Collections.Generic.List<SolvaLio.Models.EpolVencidoItem> existingTasks = null!;

            internal async System.Threading.Tasks.Task<SolvaLio.Models.AutomationPlaceholderResult> bqv(System.Threading.CancellationToken token)
            {
                try
                {
                    // The ePol home tab that the task run uses also lists "Meus Casos".
                    SolvaLio.Services.IBrowserAutomationService executor = await bqu.EnsureEpolTarefasAutomationAsync(await bqu.EnsureBrowserWindowAsync(), token);
                    SolvaLio.Models.EpolVencidosResultado resultado = await bqu._vencidosService.ObterProcedimentosVencidosAsync(executor, token);
                    return bqu.AplicarDeteccaoVencidos(resultado, existingTasks, "procedimento(s) vencido(s)");
                }
                catch
                {
                    // As in the task run: the stored items come back to the cleared grid.
                    bqu.CarregarVencidosNaTela();
                    throw;
                }
            }
        }

        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.jz))]
        private void DetectarTarefas_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.jz stateMachine = default(MainWindow.jz);
            stateMachine.bzz = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.caa = this;
            stateMachine.bzy = -1;
            stateMachine.bzz.Start(ref stateMachine);
        }

        [System.Runtime.CompilerServices.AsyncStateMachine(typeof(MainWindow.kb))]
        private void DetectarVencidos_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.kb stateMachine = default(MainWindow.kb);
            stateMachine.cah = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            stateMachine.cai = this;
            stateMachine.cag = -1;
            stateMachine.cah.Start(ref stateMachine);
        }

        /// <summary>
        /// Holds the filing-sync values for one ePol update request: a PJe document id, the ePol
        /// number, a deadline in days, the current stage and a PDF path.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ff
        {
            public string documentoPjeId;
            public MainWindow bme;
            public SolvaLio.Models.SyncManifestacaoEpolRequest req;
            public string numeroEpol;
            public int prazoDias;
            public string etapaAtual;
            public string pdfPath;
        }

        /// <summary>
        /// Similar to ff, but without prazoDias. It adds the ePol case type and a flag marking that
        /// the ePol update may be skipped.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct jb
        {
            public string documentoPjeId;
            public MainWindow bua;
            public SolvaLio.Models.SyncManifestacaoEpolRequest req;
            public string numeroEpol;
            public string etapaAtual;
            public string pdfPath;
            public string tipoCasoEpol;
            public bool dispensaAtualizacaoEpol;
        }
    }
}
