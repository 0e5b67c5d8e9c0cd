/*
 * Supplies the directory enumerator for the incoming statement-request flow. It accepts any set of
 * short file names and orders files by a numeric id parsed from each name. Within each id, .zip
 * and .enc archives come before the other files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ixvobex
{
class CbP5_AZVInDirEnumerator : CbP5DirEnumerator
{

public CbP5_AZVInDirEnumerator(PsDb _db_conn, string[] _in_rule_names)
	: base (_db_conn, _in_rule_names) 
{

}



/// <summary>
/// Places no condition on a set of short names: every set is accepted and reported as read.
/// </summary>
public override bool check_short_file_names(List<string> names, out bool set_readed)
{
	set_readed = true;
	return true;
}

public override List<string> sort_list(List<string> files)
{	
	// The key is the numeric id that get_short_file_name_wop5_pref parses from the name.
	// SortedList keeps the ids ascending, so groups come out in id order whatever order the files
	// arrived in.
	var byShortName = new SortedList<long, List<string>>();
	for(int i = 0; i < files.Count; i++)
	{
		long idr = 0;
		DocP5DbFactoryBase.get_short_file_name_wop5_pref(files[i], out idr);
		if(!byShortName.ContainsKey(idr))
			byShortName[idr] = new List<string>();
		byShortName[idr].Add(files[i]);
	}

	var sortened = new List<string>();
	IList<long> shortNames = byShortName.Keys;
	// Example: a.xml and a.zip with id 7 and b.enc with id 3 come out as b.enc, a.zip, a.xml.
	// Inside each category, files keep their input order, and the extension check ignores case.
	for(int i = 0; i < shortNames.Count; i++)
	{
		List<string> fileNames = byShortName[shortNames[i]];
		//Сначала zip-файлы зашифрованные либо незашифрованные
		for(int j = 0; j < fileNames.Count; j++)
		{
			if( Path.GetExtension(fileNames[j]).ToLower() == ".zip" || Path.GetExtension(fileNames[j]).ToLower() == ".enc" )
				sortened.Add(fileNames[j]);
		}
		//Затем остальные файлы
		for(int j = 0; j < fileNames.Count; j++)
		{
			if( !(Path.GetExtension(fileNames[j]).ToLower() == ".zip" || Path.GetExtension(fileNames[j]).ToLower() == ".enc") )
				sortened.Add(fileNames[j]);
		}
	}
	
	return sortened;
}

}
}
