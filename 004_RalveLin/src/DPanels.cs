/*
 * Keeps an ordered list of DPanel entries for one DSystem, with Add keeping each panel's ID and
 * Name unique within the list. Every member locks the list's SyncRoot, so lookups, adds, removals
 * and clearing are serialized against each other.
 */
using System;

namespace RalveLin
{
	public class DPanels
	{
		 private  DSystem FSystem;
		 private  System.Collections.ArrayList PanelList;
		 
		 public  DSystem System { get { return FSystem; } }


		 public DPanels(DSystem System)
		 {
			  FSystem = System;
			  PanelList = new global::System.Collections.ArrayList();
		 }
		 
		 public int Count
		 {
			  get { lock(PanelList.SyncRoot) return PanelList.Count;}
		 }
		 
		 public DPanel  this[int index]
		 {
			  get { lock(PanelList.SyncRoot) return (DPanel)PanelList[index];}
		 }
				 
		 /// <summary>
		 /// This does a linear search by ID and throws when nothing matches, whereas
		 /// IndexOf(string) returns -1 instead.
		 /// </summary>
		 public DPanel this[string ID]
		 {
			  get 
			  { 
				   lock(PanelList.SyncRoot)
				   {
					    DPanel  Entry;
				        for(int i=0;i<PanelList.Count;i++)
				        {
				             Entry = (DPanel)PanelList[i];
				             if (Entry.ID == ID) return Entry;
				        }
				        throw new Exception("Panel was not found.");
				   }
			  }
		 }

		 public DPanel  Add(string ID, string Name)
		 {
			  lock(PanelList.SyncRoot)
			  {
				   DPanel  Entry;
				   for(int i=0;i<PanelList.Count;i++)
				   {
						Entry = (DPanel)PanelList[i];
					     // A new panel is refused if either its ID or its Name equals that of any
					     // existing entry, and the check runs under the same lock as the insert.
					     if (Entry.ID == ID) throw new Exception(string.Format("Panel ID \"{0}\" already exists.", ID));
				         if (Entry.Name == Name) throw new Exception(string.Format("Panel Name \"{0}\" already exists.", Name));
				   }
				   Entry = new DPanel(FSystem, ID, Name);
				   PanelList.Add(Entry);
				   return Entry;
			  }
		 }

		 public DPanel Add()
		 {
			 string PanelName;
			 lock(PanelList.SyncRoot)
			 {
				 
				 // Numbering starts at Count+1 and counts up until a name is free: with panels
				 // "Panel 1" and "Panel 3", it tries "Panel 3" and then takes "Panel 4".
				 int Index = PanelList.Count;
				 do
				 {
					PanelName = "Panel " + (++Index).ToString();
					bool Unique = true;
					for(int i = 0; i < PanelList.Count; i++)
					{
						if (((DPanel)PanelList[i]).Name == PanelName) Unique = false;
					}
					if (Unique) break;
				 }while(true);
			 }
			 return Add(global::System.Guid.NewGuid().ToString().ToUpper(), PanelName);
			 
		 }

		 public void Clear()
		 {
			  lock(PanelList.SyncRoot)
			  {
				   PanelList.Clear();
			  }
		 }

		 public int IndexOf(DPanel item)
		 {
			  lock(PanelList.SyncRoot)
			  {
				   return PanelList.IndexOf(item);
			  }
		 }

		 public int IndexOf(string ID)
		 {
			  lock(PanelList.SyncRoot)
			  {
				   for(int i=0;i<PanelList.Count;i++)
				   {
						if (((DPanel)PanelList[i]).ID == ID) return i;
				   }
			  }
              return -1;
		 }

		 public void RemoveAt(int index)
		 {
			  lock(PanelList.SyncRoot)
			  {
				   PanelList.RemoveAt(index);
			  }
		 }
	}
}
