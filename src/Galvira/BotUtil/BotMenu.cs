/*
 * Gathers items in the order AddItem is called and shows their texts as a list dialog titled
 * MenuTitle, so the index the handler gets is the item's position in that order.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Galvira.BotUtil
{
	//---------------------------------------------------------------------
	public class BotMenuItem
	{
		public string Text { get; set; }
	}

	//---------------------------------------------------------------------
	/// <summary>
	/// A menu shown as a list dialog; the handler gets the chosen item's index as Which.
	/// </summary>
	public class BotMenu
	{
		private Context				m_aContext;
		private List<BotMenuItem>	m_vItems = new List<BotMenuItem>();

		public BotMenu(Context aContext)
		{
			m_aContext = aContext;
		}

		public string MenuTitle { get; set; }

		public void AddItem(BotMenuItem aItem)
		{
			m_vItems.Add(aItem);
		}

		public void Choose(EventHandler<DialogClickEventArgs> fnOnClick)
		{
			// Texts are read at each Choose, so items added or renamed later show the next time.
			string[] vsItems = m_vItems.ConvertAll(aItem => aItem.Text).ToArray();
			new AlertDialog.Builder(m_aContext).SetTitle(MenuTitle).SetItems(vsItems, fnOnClick).Show();
		}
	}
}
