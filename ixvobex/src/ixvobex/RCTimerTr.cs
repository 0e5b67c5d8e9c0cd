/*
 * Runs a timer thread that wakes once a second. In GUI mode, th_main reads events through RChData
 * with the main filter and sends changed lists to the main form. It does this through delegates
 * invoked on the form's UI thread, and it also passes events of the active event-list request to
 * CFormEvtList. In service mode, th_main_srv only flushes events each second. Both loops publish
 * THREAD_RUNNING and THREAD_ENDED through a volatile state field that the worker thread polls
 * during shutdown.
 */
using System.Windows.Forms;
using System.Threading;

namespace ixvobex
{
    /// <summary>
    /// поток, управляющий таймерными событиями GUI-приложения...
    /// </summary>
    class RCTimerTr
    {
        protected Thread p_thread;
        protected RChData hdata = new RChData(); //идем в формы - получаем кол-во индексов перечитывания
        protected RChData_Indexes h_indexes; //актуальные индексы перечитки (GUI)

        //делегаты для изменения формы из потока таймера...
        private DelegateFormLoadEvents d_update_events1;
        private DelegateFormLoadEvents2 d_update_events2;
        private DelegateFormShowEventsError d_update_events_err1;
        private DelegateFormShowEventsError d_update_events_err2;

        /// <summary>
        /// Volatile, so the worker thread polling get_thread_state sees the value this thread last
        /// wrote.
        /// </summary>
        private volatile EThreadState curr_state;

        public RCTimerTr()
        {            
        }

        public void start()
        {
            // The delegates are bound to the main form instance here, so pFormIxvoBex must already
            // exist when start is called; th_main marshals every form update through them with
            // Invoke.
            d_update_events1 = new DelegateFormLoadEvents(CFormIxvoBex.pFormIxvoBex.FormReloadEvents1);
            d_update_events2 = new DelegateFormLoadEvents2(CFormIxvoBex.pFormIxvoBex.FormReloadEvents2);

            d_update_events_err1 = new DelegateFormShowEventsError(CFormIxvoBex.pFormIxvoBex.FormShowEventsError1);
            d_update_events_err2 = new DelegateFormShowEventsError(CFormIxvoBex.pFormIxvoBex.FormShowEventsError2);

            p_thread = new Thread(th_main);
            p_thread.Start();
        }

        /// <summary>
        /// Unlike start, this binds no form delegates, because th_main_srv never touches the form.
        /// </summary>
        public void start_in_srv()
        {
            p_thread = new Thread(th_main_srv);
            p_thread.Start();
        }

        /// <summary>
        /// функция потока "таймер" в службе...; 
        /// </summary>
        protected void th_main_srv()
        {
            set_new_state(EThreadState.THREAD_RUNNING);
            h_indexes = new RChData_Indexes();
            bool is_stop = false;

            // A do-while with the stop check before the flush, so one final flush_events always
            // runs after a stop is seen.
            do
            {
                Thread.Sleep(1000);

                if (TrGlobal.app_stater.is_to_stop())
                {
                    is_stop = true;
                }

                hdata.flush_events();


            } while (!is_stop);

            set_new_state(EThreadState.THREAD_ENDED);
            new REventTraceDisk("RCTimerTr - Thread ended.");
        }

        /// <summary>
        /// проверить (получить?) по гуиду события для журнала событий
        /// </summary>
        /// <param name="_evts"></param>
        protected void check_events_on_gui(REventMini[] _evts)
        {
            // max_id keeps only matching events whose ids rise in array order. For example,
            // matching ids 5, 3, 7 add 5 and 7 and skip 3.
            long max_id =-1;
            if (_evts == null) return;
            if (_evts.Length == 0) return;

            // The unlocked check is a quick exit. The same flag is tested again under req_lock,
            // because the form state may change in between.
            if (!CFormEvtList.is_form_active) return;
            
            lock (CFormEvtList.req_lock)
            {
                if (CFormEvtList.is_form_active)
                {
                    if (CFormEvtList.active_req != null)
                    {
                        if (!CFormEvtList.active_req.is_ended)
                        {
                            string l_guid = CFormEvtList.active_req.req_guid;
                            if (CFormEvtList.evt_list != null)
                            {
                                for (int i=0; i<_evts.Length; i++)
                                {
                                    if (_evts[i].st_guid == l_guid)
                                    {
                                        if (_evts[i].get_id() > max_id)
                                        {
                                            max_id = _evts[i].get_id();
                                            CFormEvtList.evt_list.Add(_evts[i]);
                                            // is_ended is tested only before the loop, so later
                                            // matching events in the same array can still be added
                                            // after this one ends the request.
                                            if (_evts[i].check_ex_evt_flags(8u))
                                            {
                                                CFormEvtList.active_req.is_ended = true;
                                            }                                        
                                        }                        
                                    }
                                }
                            }
                        }
                    }
                }
            }            
        }



        /// <summary>
        /// функция потока "таймер".
        /// сервис не должен использовать таймер, чтобы не отвлекаться от своей работы!
        /// </summary>
        protected void th_main()
        {
            set_new_state(EThreadState.THREAD_RUNNING);
            h_indexes = new RChData_Indexes();
            // Kept separately from h_indexes so the read for GUI requests tracks its own position.
            RChData_Indexes last_gui_indexes = new RChData_Indexes();
            RCFilter gui_req_filter = RCFilter.get_gui_req_filter();
            bool is_last_iter = false;

            do
            {
                Thread.Sleep(1000);

                /*1) для главной формы: event-list-view 
                     2) для формы событий с фильтром по-умолчанию 
                    3) для гуй-требований (read - pend | write - ins)
                */

                if (TrGlobal.app_stater.is_to_stop())
                {
                    // On stop with the database inactive, the thread ends at once. Otherwise
                    // is_last_iter allows one more full pass so the last events still reach the
                    // form.
                    if (!TrGlobal.app_stater.is_db_active())
                    {
                        set_new_state(EThreadState.THREAD_ENDED);
                        new REventTraceDisk("RCTimerTr - Thread ended.");
                        return;
                    }
                    else
                    {
                        is_last_iter = true;
                    }
                }

                /*1) ПОЛУЧАЕМ ДАННЫЕ для GUI-журнала*/
                REventMini[] evt_ev_list_mini = null;

                /*2) ПОЛУЧАЕМ ДАННЫЕ для просмотрщика событий*/
                REventMini[] gui_req_list_mini = null;


                RCFilter main_flt = TrGlobal.global_options.get_evt_filter1();
                bool is_filter_changed = false;
                bool is_idx_unchanged = true;
                // An unconfirmed filter means it was changed. The flag travels to
                // FormReloadEvents1 so the form can rebuild its list.
                if (!main_flt.is_confirmed())
                {
                    is_filter_changed = true;
                }

                // When is_idx_unchanged comes back true, the form is not updated at all.
                bool got_logger = hdata.get_events(out evt_ev_list_mini, main_flt, h_indexes, out is_idx_unchanged);
                TrGlobal.global_options.set_evt_filter1_new_state(main_flt);

                // передаем по делегату список записей для заполнения журнала...
                if (got_logger)
                {

                    if (!is_idx_unchanged)
                    {

                        ListViewItem[] item_array = null;

                        if (evt_ev_list_mini != null)
                        {
                            item_array = new ListViewItem[evt_ev_list_mini.Length];
                            for (int i = 0; i < evt_ev_list_mini.Length; i++)
                            {
                                // The list items are built on this thread; only the form update
                                // itself runs on the UI thread through Invoke.
                                item_array[i] = main_flt.create_list_view_item(evt_ev_list_mini[i]);
                            }
                        }
                        CFormIxvoBex.pFormIxvoBex.Invoke(d_update_events1, new object[] { evt_ev_list_mini, item_array, is_filter_changed, h_indexes, main_flt });
                    }

                }
                else
                {
                    // A failed read shows an error text on the form instead of clearing the list.
                    CFormIxvoBex.pFormIxvoBex.Invoke(d_update_events_err1, new object[] { "Ошибка обновления данных..." });
                }

                
                if (hdata.get_events_gui_req(out gui_req_list_mini, gui_req_filter, last_gui_indexes))
                {
                    check_events_on_gui(gui_req_list_mini);
                }

                evt_ev_list_mini = null;
            } while (!is_last_iter);


            set_new_state(EThreadState.THREAD_ENDED);
            new REventTraceDisk("RCTimerTr - Thread ended.");

        } //поток останавливается...

        protected void set_new_state(EThreadState est)
        {
            curr_state = est;
        }

        public EThreadState get_thread_state()
        {
            return curr_state;
        }
    }

    



}
