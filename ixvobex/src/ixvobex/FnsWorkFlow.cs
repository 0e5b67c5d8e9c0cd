/*
 * Converts between enum settings values and the Russian display labels that stand for them, builds
 * fixed lists of those values or labels, and maps document-type enums to file prefixes and filter
 * captions. Each "ToStr" method is the single source of a label. The matching "StrTo" parser
 * compares its input against that method's output rather than against its own literals, so editing
 * a label changes both directions at once. Every parser falls back to a fixed default on text it
 * does not recognise, so bad or missing stored text never throws. No method keeps state, so calls
 * can come in any order.
 */
using System;
using System.Collections.Generic;

namespace ixvobex
{
    /// <summary>
    /// Holds only static members and no fields, so each method is a pure lookup whose result
    /// depends on its argument alone.
    /// </summary>
    public class FnsWorkFlow
    {
        /// <summary>
        /// Maps an incoming-archive sorting mode to its label, for example FNS_IN_SORT_SMEV_403 to
        /// "СМЭВ ЕНС-4.0.3". StrToEFns440OptInArchSorting and enum_ens_440_in_arch_sorting_str_list
        /// both call this method, so the labels must stay distinct: two equal labels would make the
        /// parser always return the first of them.
        /// </summary>
        public static string EFns440OptInArchSortingToStr(EFns440OptInArchSorting val)
        {
            switch (val)
            {
                case (EFns440OptInArchSorting.FNS_IN_SORT_440):
                    return "440-П";
                case (EFns440OptInArchSorting.FNS_IN_SORT_SMEV):
                    return "СМЭВ ЕНС-4.0.2";
                case (EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403):
                    return "СМЭВ ЕНС-4.0.3";
                case (EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952):
                    return "СМЭВ 6952";
            }

            // Reached for an enum value that no case covers, for example an integer cast to the
            // enum. The empty string is never matched by any parser branch, so it parses back to
            // the default mode rather than the value it came from.
            return "";
        }

        /// <summary>
        /// Reverses EFns440OptInArchSorting: "СМЭВ ЕНС-4.0.3" gives FNS_IN_SORT_SMEV_403. Any other
        /// text, including "", a legacy label or null, gives FNS_IN_SORT_440. Callers cannot tell a
        /// real "440-П" from an unrecognised string.
        /// </summary>
        public static EFns440OptInArchSorting StrToEFns440OptInArchSorting(string st_val)
        {
            // String == compares by value and returns false for null without throwing, so a null
            // argument passes through every branch to the final default.
            if (st_val == EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_440))
                return EFns440OptInArchSorting.FNS_IN_SORT_440;

            else if (st_val == EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV))
                return EFns440OptInArchSorting.FNS_IN_SORT_SMEV;

            else if (st_val == EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403))
                return EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403;

            else if (st_val == EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952))
                return EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952;

            else
                return EFns440OptInArchSorting.FNS_IN_SORT_440;
        }

        /// <summary>
        /// Returns three sorting modes and leaves out FNS_IN_SORT_SMEV_6952. The label list below
        /// has four entries, so an index into one list does not always address the same mode in the
        /// other. A new list is built on every call, and callers may change it freely.
        /// </summary>
        public static List<EFns440OptInArchSorting> enum_ens_440_in_arch_sorting()
        {
            return new List<EFns440OptInArchSorting>
            {
                EFns440OptInArchSorting.FNS_IN_SORT_440,
                EFns440OptInArchSorting.FNS_IN_SORT_SMEV,
                EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403
            };
        }

        /// <summary>
        /// Builds the four labels in enum order by calling EFns440OptInArchSortingToStr. Each entry
        /// therefore parses back through StrToEFns440OptInArchSorting to its own mode, for example
        /// index 3 to FNS_IN_SORT_SMEV_6952.
        /// </summary>
        public static List<string> enum_ens_440_in_arch_sorting_str_list()
        {
            return new List<string>
            {
                EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_440),
                EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV),
                EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV_403),
                EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV_6952)
            };
        }

        /// <summary>
        /// Labels the counter modes of the local archive: one follows the main settings and one
        /// uses eight characters. Any other value gets "", which StrLocal440ArchModeToE turns into
        /// FNS_LOC_ARCH_MODE_SETTINGS.
        /// </summary>
        public static String ELocal440ArchModeToStr(EFns440LocalArchCounterMode arch_mode)
        {
            switch (arch_mode)
            {
                case EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS:
                    return "как в основных настройках";
                case EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_8:
                    return "8 символов";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Parses a label produced by ELocal440ArchModeToStr. Only the exact "8 символов" text
        /// selects FNS_LOC_ARCH_MODE_8.
        /// </summary>
        public static EFns440LocalArchCounterMode StrLocal440ArchModeToE(string st)
        {
            if (st == ELocal440ArchModeToStr(EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS))
            {
                return EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS;
            }
            else if (st == ELocal440ArchModeToStr(EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_8))
            {
                return EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_8;
            }
            else
            {
                // Unknown, empty or null text falls back to following the main settings, the same
                // result as its own label gives.
                return EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS;
            }

        }

        /// <summary>
        /// Lists both local archive mode labels, with the settings-based mode first. Each entry
        /// round-trips through StrLocal440ArchModeToE.
        /// </summary>
        public static List<String> enum_local_440_arch_mode()
        {
            return new List<String>
            {
                ELocal440ArchModeToStr(EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_SETTINGS),
                ELocal440ArchModeToStr(EFns440LocalArchCounterMode.FNS_LOC_ARCH_MODE_8)
            };
        }

        /// <summary>
        /// Lists the three incoming SMEV archive modes in ARJ, ZIP, CBA order. The outgoing modes
        /// are not included, even though they belong to the same enum.
        /// </summary>
        public static List<EFns440OptArchModeSMEV> enum_ens_440_in_arch_mode()
        {
            return new List<EFns440OptArchModeSMEV>
            {
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ,
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP,
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA

            };
        }

        /// <summary>
        /// Lists the three outgoing SMEV archive modes in the same ARJ, ZIP, CBA order as the
        /// incoming list, so index i names the same format in both lists.
        /// </summary>
        public static List<EFns440OptArchModeSMEV> enum_ens_440_out_arch_mode()
        {
            return new List<EFns440OptArchModeSMEV>
            {
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ARJ,
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP,
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA

            };
        }

        /// <summary>
        /// Joins the incoming list and the outgoing list, incoming first. Index i for i below 3
        /// matches enum_ens_440_in_arch_mode, and index i+3 matches enum_ens_440_out_arch_mode.
        /// </summary>
        public static List<EFns440OptArchModeSMEV> enum_ens_440_all_arch_modes()
        {
            return new List<EFns440OptArchModeSMEV>
            {
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ,
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP,
                EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA,
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ARJ,
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP,
                EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA
            };
        }


        /// <summary>
        /// Returns fixed outgoing sorting labels for the 311 exchange. They are written as literals
        /// and not produced by any converter in this class, so renaming one here has no matching
        /// parser to keep in step with.
        /// </summary>
        public static List<String> enum_ens_311_out_es_sorting_str_list()
        {
            return new List<String>
            {
                "СВК",
                "СМЭВ ФНС",
                "СМЭВ СФР"
            };
        }

        /// <summary>
        /// Builds the four outgoing 440 sorting labels through EFns440OptOutEsSortingToStr, in enum
        /// order. Every entry is accepted by StrToEFns440OptOutEsSorting and maps back to its own
        /// value.
        /// </summary>
        public static List<string> enum_ens_440_out_es_sorting_str_list()
        {
            return new List<string>
            {
                EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_440_SEL),
                EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL),
                EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403),
                EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY),
            };
        }

        /// <summary>
        /// Maps an outgoing ES sorting mode to its label, which is the incoming-style label
        /// followed by "выборка". Values without a case get "", which parses back to
        /// FNS_OUT_440_SEL.
        /// </summary>
        public static String EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting val)
        {
            switch (val)
            {
                case EFns440OptOutEsSorting.FNS_OUT_440_SEL:
                    return "440-П выборка";
                case EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL:
                    return "СМЭВ ЕНС-4.0.2 выборка";
                case EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403:
                    return "СМЭВ ЕНС-4.0.3 выборка";
                case EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY:
                    return "СМЭВ 6952 выборка";
            }

            return "";
        }

        /// <summary>
        /// Migrates one stored legacy outgoing label: "СМЭВ выборка" becomes the current 4.0.2
        /// label. Every other input gives "", including labels already in current form, so "" means
        /// "nothing to migrate" and not a valid label.
        /// </summary>
        public static string OldStOutEsSortingTo2026(string st_val)
        {
            if (st_val == "СМЭВ выборка")
                return EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL);

            return "";
        }

        /// <summary>
        /// Does the same for the incoming sorting: the legacy "СМЭВ" becomes the 4.0.2 label from
        /// EFns440OptInArchSortingToStr. Any other input, including a current label, returns "".
        /// </summary>
        public static string OldStInEsSortingTo2026(string st_val)
        {
            if (st_val == "СМЭВ")
                return EFns440OptInArchSortingToStr(EFns440OptInArchSorting.FNS_IN_SORT_SMEV);

            return "";
        }

        /// <summary>
        /// Parses outgoing sorting text. It also accepts two older labels as aliases: "440-П
        /// строго" maps to FNS_OUT_440_SEL and "СМЭВ ЕНС строго" maps to FNS_OUT_SMEV_SEL. Stored
        /// settings that use those labels therefore load without calling the migration helpers.
        /// Each alias is checked right before the current label of the same value.
        /// </summary>
        public static EFns440OptOutEsSorting StrToEFns440OptOutEsSorting(string st_val)
        {
            if (st_val == "440-П строго")
                return EFns440OptOutEsSorting.FNS_OUT_440_SEL;
            else if (st_val == EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_440_SEL))
                return EFns440OptOutEsSorting.FNS_OUT_440_SEL;

            else if (st_val == "СМЭВ ЕНС строго")
                return EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL;
            else if (st_val == EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL))
                return EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL;

            else if (st_val == EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403))
                return EFns440OptOutEsSorting.FNS_OUT_SMEV_SEL_403;

            else if (st_val == EFns440OptOutEsSortingToStr(EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY))
                return EFns440OptOutEsSorting.FNS_OUT_SMEV_6952_ONLY;

            // Reached by unknown, empty or null text; the 440 selection is the default, as it is
            // for incoming sorting.
            return EFns440OptOutEsSorting.FNS_OUT_440_SEL;
        }

        /// <summary>
        /// Labels the six SMEV archive modes. Each label starts with an incoming or outgoing
        /// marker, so the same format gets different text in each direction and all six labels stay
        /// distinct for the parser.
        /// </summary>
        public static String EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV val)
        {
            switch (val)
            {
                case (EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ):
                    return "входн.архив.ARJ";
                case (EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP):
                    return "входн.архив.ZIP(ARJ)";
                case (EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA):
                    return "входн.конверт.Адаптер Минкомсвязи";
                case (EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ARJ):
                    return "исходящ.архив.ARJ";
                case (EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP):
                    return "исходящ.архив.ZIP(ARJ)";
                case (EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA):
                    return "исходящ.конверт.Адаптер Минкомсвязи";
            }

            return "";
        }

        /// <summary>
        /// Parses a label from EFns440OptArchModeSMEVToStr by comparing it with each mode's label
        /// in turn. Because the labels are distinct, the order of the checks does not change the
        /// result. For example, "исходящ.архив.ZIP(ARJ)" gives FNS_OUT_ARCH_MODE_SMEV_ZIP.
        /// </summary>
        public static EFns440OptArchModeSMEV StrToEFns440OptArchModeSMEV(string st_val)
        {
            if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ) == st_val)
                return EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ;
            else if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA) == st_val)
                return EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_CBA;
            else if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP) == st_val)
                return EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ZIP;
            else if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ARJ) == st_val)
                return EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ARJ;
            else if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP) == st_val)
                return EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_ZIP;
            else if (EFns440OptArchModeSMEVToStr(EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA) == st_val)
                return EFns440OptArchModeSMEV.FNS_OUT_ARCH_MODE_SMEV_CBA;

            // Unrecognised text becomes incoming ARJ, so an outgoing setting with bad text
            // silently turns into an incoming mode.
            return EFns440OptArchModeSMEV.FNS_IN_ARCH_MODE_SMEV_ARJ;
        }

        /// <summary>
        /// Returns the prefix text for a 440 document or notice type, mostly the three-letter code
        /// in the enum name. Some values differ from their names: UVNPDUS gives "ON_UVNPDUS",
        /// BVS_BVD gives only "BVS", and BDS_BDD gives only "BDS". IN_PAPER gives "", the same as
        /// any unlisted type, including all 311 types, so an empty result does not tell a paper
        /// request apart from an unknown type.
        /// </summary>
        public static string Fns440TagTypeToPrefixStr(EFnsTagDocType dt)
		{
			if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPO)
				return "UPO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UNO)
				return "UNO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPD)
				return "UPD";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UKO)
				return "UKO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPM)
				return "UPM";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPV)
				return "UPV";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPN)
				return "UPN";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UDO)
				return "UDO";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS)
                return "ON_UVNPDUS";

            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPO)
				return "RPO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPS)
				return "RPS";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ROO)
				return "ROO";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PNO)
				return "PNO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPD)
				return "PPD";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PKO)
				return "PKO";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APN)
				return "APN";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APO)
				return "APO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APZ)
				return "APZ";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSN)
				return "ZSN";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSO)
				return "ZSO";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSV)
				return "ZSV";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSD)
				return "ZSD";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRB)
				return "TRB";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRG)
				return "TRG";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPM)
				return "PPM";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPV)
				return "PPV";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__IN_PAPER)
				return "";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNS)
				return "BNS";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BOS)
				return "BOS";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD)
				return "BVS";
			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD)
				return "BDS";

			else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNP)
				return "BNP";

			else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__DSB)
				return "DSB";
			else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUV)
				return "BUV";

			else if (dt == EFnsTagDocType.FNS_TAG_440_IZVTUB)
				return "IZVTUB";

			else if (dt == EFnsTagDocType.FNS_TAG_440_KWTFCB)
				return "KWTSCB";

			else if (dt == EFnsTagDocType.FNS_TAG_440_PB1)
				return "PB1";

			else if (dt == EFnsTagDocType.FNS_TAG_440_PB2)
				return "PB2";

			else if (dt == EFnsTagDocType.FNS_TAG_440_BZ1)
				return "BZ1";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUB)
                return "BUB";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__UBP)
                return "UBP";

            // The fallback for types without a branch, matching the empty result that IN_PAPER
            // returns explicitly.
            return "";
		}

        /// <summary>
        /// Returns the longer filter caption for both 440 and 311 document types. For 440 types it
        /// is usually "CODE-description". For 311 types it is a full wording, for example
        /// "Квитанция о принятии ФНС" for FNS_TAG_311_FNS_OK. Unlisted types get "".
        /// </summary>
        public static String FnsDocTypeToFilterStrLong(EFnsTagDocType dt)
        {
            if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPO)
                return "UPO-Приост.опер,изм.отриц.сальдо";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UNO)
                return "UNO-Поруч.списание задолж,изм.задолжн.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPD)
                return "UPD-Поруч.перечисл.с депозит.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UKO)
                return "UKO-Поруч.перев.эл.ден.средств";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPM)
                return "UPM-Поруч.продаж.драг.мет.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPV)
                return "UPV-Поруч.продаж.валюты";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPN)
                return "UPN-Реш.приост(отмене).поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UDO)
                return "UDO-Поруч.перечисл.ЦР,изм.задолжн.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPS)
                return "RPS решение о продлении";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS)
                return "ON_UVNPDUS невозможность предост.док.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPO)
                return "RPO-Решение приост.опер";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ROO)
                return "ROO-Отм.решения приост.опер";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PNO)
                return "PNO-Поруч.спис.счет";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPD)
                return "PPD-Поруч.перечисл.с депозит.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PKO)
                return "PKO-Поруч.перев.эл.д.с. в бюдж";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APN)
                return "APN-Реш.приост.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APO)
                return "APO-Реш.отм.приост.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APZ)
                return "APZ-Реш.отзыве неисп.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSN)
                return "ZSN-Запрос о наличии счетов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSO)
                return "ZSO-Запрос об остатках";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSV)
                return "ZSV-Запрос выписки";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSD)
                return "ZSD-Запрос коп.документов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRB)
                return "TRB-Запр.перечисл.налога в бдж";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRG)
                return "TRG-Требов.упл.банковск.гарант";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__IN_PAPER)
                return "Запрос в бумажном виде";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPM)
                return "PPM-Поруч.продаж.драг.мет.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPV)
                return "PPV-Поруч.продаж.валюты";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNS)
                return "BNS-Справка о нал.счетов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BOS)
                return "BOS-Справка об остатк.д/с";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD)
                return "BVS/BVD-Выписки";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD)
                return "BDS/BDD-Копии документов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNP)
                return "BNP-Неисполнение поручения";
            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__DSB)
                return "DSB-Уведомление от ТУ БР";
            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUV)
                return "BUV-Уведомление от банка";
            else if (dt == EFnsTagDocType.FNS_TAG_440_IZVTUB)
                return "IZVTUB извещ.ТУ БР";
            else if (dt == EFnsTagDocType.FNS_TAG_440_KWTFCB)
                return "KWTFCB квитанц.ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_440_PB1)
                return "PB1 подтвержд.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_PB2)
                return "PB2 подтвержд.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_BZ1)
                return "BZ1 запрос повт.квитанц.";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUB)
                return "BUB начало обмена 6952";
            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__UBP)
                return "UBP начало обмена ЕНС-4.0.3";

            //311-П
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_JUR)
                return "О счётах Юр.лиц";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_PHIZ)
                return "О счётах Физ.лиц";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_ESP)
                return "Об ЭСП";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_KESP)
                return "О КЭСП";
            else if (dt == EFnsTagDocType.FNS_TAG_311_UV)
                return "Уведомление о приеме ТУ Банка России";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_OK)
                return "Квитанция о принятии ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_WARN)
                return "Извещение о принятии с ошибками ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_ERROR)
                return "Квитанция о непринятии ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_PFR_RECV)
                return "Квитанция о получении ПФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FSS_RECV)
                return "Квитанция о получении СФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_PFR_CORR)
                return "Извещение о корректировке ПФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FSS_CORR)
                return "Извещение о корректировке СФР";
            else if (dt == EFnsTagDocType.SFR_TAG_311_DOC_SMEV)
                return "О счетах на СФР (СМЭВ)";
            else if (dt == EFnsTagDocType.SFR_TAG_311_KVIT_SMEV)
                return "Квитанция СФР (СМЭВ)";

            // Lets a type with no caption yield an empty string rather than an exception, so
            // callers receive a string for every enum value.
            return "";
        }

        /// <summary>
        /// Covers the same types as FnsDocTypeToFilterStrLong and gives identical text for most 440
        /// types. A few captions differ in wording or separator, for example "RPS-решение о
        /// продлении" here against "RPS решение о продлении". The 311 captions are abbreviated, for
        /// example "Квитанц.прин.ФНС". The two methods are not interchangeable when a caption is
        /// compared with stored text. Unmatched types fall through to the final else and get "".
        /// </summary>
        public static String FnsDocTypeToFilterStr(EFnsTagDocType dt)
        {
            if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPO)
                return "UPO-Приост.опер,изм.отриц.сальдо";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UNO)
                return "UNO-Поруч.списание задолж,изм.задолжн.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPD)
                return "UPD-Поруч.перечисл.с депозит.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UKO)
                return "UKO-Поруч.перев.эл.ден.средств";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPM)
                return "UPM-Поруч.продаж.драг.мет.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPV)
                return "UPV-Поруч.продаж.валюты";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UPN)
                return "UPN-Реш.приост(отмене).поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UDO)
                return "UDO-Поруч.перечисл.ЦР,изм.задолжн.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPS)
                return "RPS-решение о продлении";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__UVNPDUS)
                return "ON_UVNPDUS-невозможность предост.док.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__RPO)
                return "RPO-Реш.приост.опер";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ROO)
                return "ROO-Отм.реш.приост.опер";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PNO)
                return "PNO-Поруч.спис.счет";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPD)
                return "PPD-Поруч.перечисл.с депозит.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PKO)
                return "PKO-Поруч.перев.эл.д.с. в бюдж";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APN)
                return "APN-Реш.приост.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APO)
                return "APO-Реш.отм.приост.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__APZ)
                return "APZ-Реш.отзыве неисп.поручений";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSN)
                return "ZSN-Запрос о наличии счетов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSO)
                return "ZSO-Запрос об остатках";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSV)
                return "ZSV-Запрос выписки";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__ZSD)
                return "ZSD-Запрос коп.документов";

            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRB)
                return "TRB-Запр.перечисл.налога в бдж";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__TRG)
                return "TRG-Требов.упл.банковск.гарант";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__IN_PAPER)
                return "Запрос в бумажном виде";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPM)
                return "PPM-Поруч.продаж.драг.мет.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__PPV)
                return "PPV-Поруч.продаж.валюты";

            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNS)
                return "BNS-Справка о нал.счетов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BOS)
                return "BOS-Справка об остатк.д/с";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BVS_BVD)
                return "BVS/BVD-Выписки";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BDS_BDD)
                return "BDS/BDD-Копии документов";
            else if (dt == EFnsTagDocType.FNS_TAG_440_DOC__BNP)
                return "BNP-Неисполнение поручения";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__DSB)
                return "DSB-Уведомление от ТУ БР";
            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUV)
                return "BUV-Уведомление от банка";
            else if (dt == EFnsTagDocType.FNS_TAG_440_IZVTUB)
                return "IZVTUB извещ.ТУ БР";
            else if (dt == EFnsTagDocType.FNS_TAG_440_KWTFCB)
                return "KWTFCB квитанц.ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_440_PB1)
                return "PB1 подтвержд.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_PB2)
                return "PB2 подтвержд.";
            else if (dt == EFnsTagDocType.FNS_TAG_440_BZ1)
                return "BZ1 запрос повт.квитанц.";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__BUB)
                return "BUB начало обмена 6952";

            else if (dt == EFnsTagDocType.FNS_TAG_440_NOT__UBP)
                return "UBP начало обмена ЕНС-4.0.3";

            //311-П
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_JUR)
                return "О счётах Юр.лиц";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_PHIZ)
                return "О счётах Физ.лиц";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_ESP)
                return "Об ЭСП";
            else if (dt == EFnsTagDocType.FNS_TAG_311_DOC_KESP)
                return "О КЭСП";
            else if (dt == EFnsTagDocType.FNS_TAG_311_UV)
                return "Уведомл.прием.ТУ БР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_OK)
                return "Квитанц.прин.ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_WARN)
                return "Извещ.прин.с.ош.ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FNS_ERROR)
                return "Квит.не принят.ФНС";
            else if (dt == EFnsTagDocType.FNS_TAG_311_PFR_RECV)
                return "Квит.получ.ПФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FSS_RECV)
                return "Квит.получ.СФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_PFR_CORR)
                return "Извещ.коррект.ПФР";
            else if (dt == EFnsTagDocType.FNS_TAG_311_FSS_CORR)
                return "Извещ.коррект.СФР";
            else if (dt == EFnsTagDocType.SFR_TAG_311_DOC_SMEV)
                return "О счетах СФР(СМЭВ)";
            else if (dt == EFnsTagDocType.SFR_TAG_311_KVIT_SMEV)
                return "Квит.СФР(СМЭВ)";

            else
                return "";
        }
    }

    
}
