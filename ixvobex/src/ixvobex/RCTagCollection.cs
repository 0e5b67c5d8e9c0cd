/*
 * Keeps an in-memory table of form tags in one array and offers lookups by okud, name, id and
 * position, plus copying, adding, replacing and deleting entries with no server call. Every method
 * treats a null array as an empty table, and clear() returns the table to that null state.
 * internal_add_tag inserts in ascending okud order and rejects name or okud clashes. replace_tag
 * checks the same clashes, but only among tags with other ids. set_tags and the copy constructor
 * keep the array order they are given, and lookups scan linearly and return the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ixvobex
{
    // База данных форм
    public class RCTagCollection
    {
        // таблица обьектов-форм (сортированная по ОКУД тэгов которые лежат в ней)
        protected RCFormTag[] tags;

        // конструктор создания по умолчанию
        public RCTagCollection() { }

        // конструктор создания копированием
        public RCTagCollection(RCTagCollection other)
        {
            // Each element is rebuilt with the RCFormTag copy constructor, so the two collections
            // hold separate tag objects; a null source table stays null here.
            if (other.tags == null)
                this.tags = null;
            else
            {
                this.tags = new RCFormTag[other.tags.Length];

                for (int i = 0; i < other.tags.Length; i++)
                    this.tags[i] = new RCFormTag(other.tags[i]);
            }
        }

        // очищение базы
        public void clear()
        {
            // After this get_count returns 0, and the next internal_add_tag starts a fresh
            // one-element array.
            this.tags = null;
        }

        // инсталирцует полный список его тэгов
        public void set_tags(RCFormTag[] new_tags)
        {
            //
            // очищаем текущий список тэгов
            //
            this.clear();

            //
            // наполняем новыми из параметра тэгами
            // внутренним конструктором копирования
            //
            this.tags = new RCFormTag[new_tags.Length];
            // Each incoming tag is copied, so later changes to the caller's array or its tags do
            // not reach this table; the order of new_tags is kept as given, not re-sorted by okud.
            for (int i = 0; i < this.tags.Length; i++)
                this.tags[i] = new RCFormTag(new_tags[i]);
        }


        /// <summary>
        /// Fills two parallel lists so that tag_ids[k] and names[k] belong to the same tag, in
        /// table order. Both lists are emptied first, so a null table leaves them empty. With
        /// load_only_ws_cal_info set, only tags whose get_cal_info(0) is non-null are included.
        /// </summary>
        public void load_ids_n_names(List<int> tag_ids, List<string> names, bool load_only_ws_cal_info = false)
        {
            tag_ids.Clear();
            names.Clear();

            if (this.tags != null)
            {
                for (int i = 0; i < this.tags.Length; i++)
                {
                    if (load_only_ws_cal_info)
                    {
                        if (this.tags[i].get_cal_info(0) != null)
                        {
                            tag_ids.Add(this.tags[i].get_id());
                            names.Add(this.tags[i].get_name());
                        }
                    }
                    else
                    {
                        tag_ids.Add(this.tags[i].get_id());
                        names.Add(this.tags[i].get_name());
                    }
                }
            }
        }

        // сортирует список ID в порядке следования тэгов в таблице
        public void sort_id_list(List<int> _tag_ids)
        {
            if (this.tags == null)
                return;

            if (_tag_ids == null)
                return;

            // Walks the table in order and, for each tag, collects every matching id from the
            // list. Ids absent from the table are dropped and repeated ids are kept. Example:
            // table ids 3, 7 and list [7, 9, 3, 7] give [3, 7, 7].
            List<int> _ret_vals = new List<int>();

            for (int i = 0; i < this.tags.Length; i++)
            {
                for (int j = 0; j < _tag_ids.Count(); j++)
                {
                    if (_tag_ids[j] == tags[i].get_id())
                        _ret_vals.Add(_tag_ids[j]);
                }
            }

            // The result is written back into the caller's own list object, so other references to
            // that list see the new order.
            _tag_ids.Clear();
            for (int i = 0; i < _ret_vals.Count(); i++)
                _tag_ids.Add(_ret_vals[i]);
        }


        // получение обьекта-формы по ОКУД
        public RCFormTag get_tag_by_okud(string okud)
        {
            // An empty okud returns null at once, so a tag stored with an empty okud is never
            // found by this method.
            if (okud == "")
                return null;

            if (this.tags != null)
            {
                for (int i = 0; i < this.tags.Length; i++)
                {
                    if (this.tags[i].get_okud() == okud)
                        return this.tags[i];
                }
            }

            return null;
        }

        // получение обьекта-формы по имени
        public RCFormTag get_tag_by_name(string name)
        {
            // String == compares ordinally and case-sensitively, and the first tag with that name
            // wins.
            if (this.tags != null)
            {
                for (int i = 0; i < this.tags.Length; i++)
                {
                    if (this.tags[i].get_name() == name)
                        return this.tags[i];
                }
            }

            return null;
        }

        // получение имени формы по ее id
        public string get_tag_name_by_id(int id)
        {
            if (this.tags != null)
            {
                for (int i = 0; i < this.tags.Length; i++)
                {
                    if (this.tags[i].get_id() == id)
                        return this.tags[i].get_name();
                }
            }
            // An unknown id or an empty table yields an empty string rather than null.
            return "";
        }

        // получение обьекта-формы по порядковому номеру
        public RCFormTag get_tag_by_num(int num)
        {
            if (this.tags != null)
            {
                // A num equal to or past Length gives null instead of an index exception.
                if (num >= this.tags.Length)
                    return null;

                return this.tags[num];
            }

            return null;
        }

        // добавления тэга в таблицу без упаковки его в транскейшн и обращения к серверу
        public bool internal_add_tag(RCFormTag new_tag)
        {
            // The first tag into an empty table is stored without any clash check, and the object
            // itself is kept, not a copy as in set_tags.
            if (this.tags == null)
            {
                this.tags = new RCFormTag[1];
                this.tags[0] = new_tag;
                return true;
            }

            RCFormTag[] new_array = new RCFormTag[this.tags.Length + 1];

            // проверка на существание формы с таким же именем унеи обозначением по ОКУД в базе уже существует
            for (int i = 0; i < this.tags.Length; i++)
            {
                RCFormTag t = this.tags[i];

                // A clash on the name alone or on the okud alone rejects the tag and leaves the
                // table unchanged.
                if ((t.get_name() == new_tag.get_name()) || (t.get_okud() == new_tag.get_okud()))
                    return false;
            }

            int push_pos = 0;
            for (int i = 0; i < this.tags.Length; i++)
            {
                string okud_current = this.tags[i].get_okud();

                // push_pos ends at the index of the first tag whose okud is not less than the new
                // one by culture-aware CompareTo, or at Length if all are smaller. Example: okuds
                // 0401, 0409 and a new 0405 give push_pos 1.
                if (new_tag.get_okud().CompareTo(okud_current) <= 0)
                    break;

                push_pos++;
            }

            // Fills the array that is one slot longer: slots before push_pos stay as they were,
            // the new tag goes at push_pos, and the rest shift one place right.
            for (int i = 0; i < this.tags.Length + 1; i++)
            {
                if (i == push_pos)
                    new_array[push_pos] = new_tag;

                else if (i > push_pos)
                    new_array[i] = this.tags[i - 1];
                else
                    new_array[i] = this.tags[i];
            }

            this.tags = new_array;
            return true;
        }


        /// <summary>
        /// Replaces the tag with the same id in place. It first refuses, filling err_msg, if a tag
        /// with another id already has the same name or okud. A null table or an id not in the
        /// table returns false with err_msg left empty.
        /// </summary>
        public bool replace_tag(RCFormTag tag, out string err_msg)
        {
            err_msg = "";

            if (this.tags == null)
                return false;

            // если хоть какая то форма проверки уже существует
            for (int i = 0; i < this.tags.Length; i++)
            {
                RCFormTag other = this.tags[i];

                if (other.get_id() != tag.get_id())
                {
                    if ((other.get_name() == tag.get_name()) || (other.get_okud() == tag.get_okud()))
                    {
                        err_msg = "В системе уже есть обьект-форма с таким псевдонимом и/или кодом по ОКУД!";
                        return false;
                    }
                }
            }

            for (int i = 0; i < this.tags.Length; i++)
            {
                if (this.tags[i].get_id() == tag.get_id())
                {
                    // The new tag takes the old one's slot, so its position does not change even
                    // if its okud did.
                    this.tags[i] = tag;
                    return true;
                }
            }

            return false;
        }

        // удаление тэга из таблицы по ID без отсылки транскейшена серверу
        public void internal_del_by_id(int id)
        {
            if (this.tags != null)
            {
                // An empty table stays an empty array whatever the id.
                if (this.tags.Length == 0)
                {
                    this.tags = new RCFormTag[0];
                    return;
                }
                else
                {
                    // кол-во тэгов в новом массиве
                    int new_cnt = 0;
                    // Works in two passes, first counting the survivors and then copying them, so
                    // every tag with this id is removed, not just the first. An absent id still
                    // yields a new array holding the same tags, and a null table stays null.
                    for (int i = 0; i < this.tags.Length; i++)
                    {
                        if (this.tags[i].get_id() != id)
                            new_cnt++;
                    }

                    RCFormTag[] new_tags = new RCFormTag[new_cnt];

                    int j = 0;
                    for (int i = 0; i < this.tags.Length; i++)
                    {
                        if (this.tags[i].get_id() != id)
                            new_tags[j++] = this.tags[i];
                    }

                    this.tags = new_tags;
                }
            }
        }

        // поиск обьекта формы по его id
        public RCFormTag get_tag_by_id(int id)
        {
            if (this.tags != null)
            {
                for (int i = 0; i < this.tags.Length; i++)
                {
                    if (this.tags[i].get_id() == id)
                        return this.tags[i];
                }
            }
            return null;
        }

        // кол-во элементов в массиве обьектов
        public int get_count()
        {
            if (this.tags != null)
                return this.tags.Length;
            else
                return 0;
        }
    }
}
