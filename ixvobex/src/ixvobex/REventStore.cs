using System;

using System.Windows.Forms;

namespace ixvobex
{
    /// <summary>
    /// Это массив событий, который не вместимый и может увеличиваться. 
    /// изменилась проблема овеще о фильтрации событий, теперь глобального 
    /// доступа к событиям нет, есть доступ к событиям добавленным из одного
    /// фильтра, для другого в нем - новый массив.
    /// </summary>
    class REventStore
    {

        // массив сообщений как он есть, но может увеличиваться (реаллокатор)
        protected REventMini[] evt_arr;

        // массив элементов контролов, свойство которых обновлены так как
        // в исходном списке событий (цвет и т.д.)
        protected ListViewItem[] evt_items;

        // количество событий в массиве
        protected int curr_size;

        // общее количество выделенных мест
        protected int curr_capacity;

        // начальный размер и шаг увеличения хранилища
        public static int _def_capacity = 90000;    

        // конструктор
        public REventStore()
        {
            // Both arrays start at 90000 slots, so the first growth happens only once more than
            // 90000 events are held.
            evt_arr     = new REventMini[_def_capacity];
            evt_items   = new ListViewItem[_def_capacity];
            curr_size   = 0;
            curr_capacity = _def_capacity;
        }

        // добавляет новые значения в хранилище с увеличением при необходимости
        public void add_events( REventMini[] evts, ListViewItem[] _items )
        {
            if( evts == null || evt_items == null )
                return;

            // Growth sizes the new arrays to the combined count plus one more step of 90000, e.g.
            // 80000 held plus 20000 added gives 190000 slots.
            if( evts.Length + curr_size > curr_capacity )
            {
                // перераспределяем массивы, при необходимости
                curr_capacity = evts.Length + curr_size + _def_capacity;
                REventMini[]    new_evt_arr     = new REventMini[curr_capacity];
                ListViewItem[]  new_evt_items   = new ListViewItem[curr_capacity];
                // доступные события копируем
                if( curr_size > 0 )
                {
                    // Only the first curr_size slots are copied; slots past the count may still
                    // hold stale references from earlier batches.
                    Array.Copy(evt_arr, new_evt_arr, curr_size);
                    Array.Copy(evt_items, new_evt_items, curr_size);
                }
                Array.Copy(evts, 0, new_evt_arr, curr_size, evts.Length);
                // The item array is copied with its own length, so the caller must pass as many
                // items as events or the two arrays fall out of step.
                Array.Copy(_items, 0, new_evt_items, curr_size, _items.Length);
                evt_arr     = new_evt_arr;
                evt_items   = new_evt_items;
                // The count grows by the event count, not the item count, so events are taken as
                // the authority on size.
                curr_size   = curr_size + evts.Length;
            }
            else
            {
                // с резервом, просто добавляем в остаток массива
                if( evts.Length > 0 )
                {
                    Array.Copy(evts, 0, evt_arr, curr_size, evts.Length);
                    Array.Copy(_items, 0, evt_items, curr_size, _items.Length);
                    curr_size = curr_size + evts.Length;
                }
            }
        }

        // число элементовв хранилище
        public int get_count()
        {
            return curr_size;
        }

        // получает событие из хранилища
        public REventMini get_evt(int i)
        {
            if( i >= curr_size || i <0)
                return null;
            return evt_arr[i];
        }

        // получает итем (физ.строку) из хранилища.
        public ListViewItem get_item(int i)
        {
            if( i >= curr_size || i <0)
                return null;
            return evt_items[i];
        }

        // заменяет события в текущем массиве другими
        public void replace_events(REventMini[] evts, ListViewItem[] _items )
        {
            if( evts == null || evt_items == null )
                return;
            // Replacement overwrites from index zero and drops the old count; old entries beyond
            // the new count stay in memory but are no longer reachable through the getters.
            if (evts.Length > curr_capacity)
            {
                // перераспределяем массивы, при необходимости
                curr_capacity       = evts.Length + _def_capacity;
                evt_arr       = new REventMini[curr_capacity];
                evt_items     = new ListViewItem[curr_capacity];
                // новые события копируем
                Array.Copy(evts, evt_arr, evts.Length);
                Array.Copy(_items, evt_items, _items.Length);
                curr_size = evts.Length;
            }
            else
            {
                // просто записываем в начало массива
                if (evts.Length > 0)
                {
                    Array.Copy(evts, evt_arr, evts.Length);
                    Array.Copy(_items, evt_items, _items.Length);
                }
                // An empty replacement array leaves the storage as it is and only resets the count
                // to zero.
                curr_size = evts.Length;
            }
        }

        public bool get_is_gray()
        {
            // Only the first stored event decides the gray state of the whole store.
            return (curr_size > 0 && evt_arr[0].get_is_gray());
        }

        public void clear_all()
        {
            // Clearing only resets the count; the arrays keep their size and their old references
            // until they are overwritten.
            curr_size = 0;
        }
    }
}
