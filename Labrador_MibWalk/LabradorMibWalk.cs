using System;
using System.Collections.Generic;
using System.ComponentModel;
using teldefen;

namespace Labrador_MibWalk
{
	class MainClass
	{
		public static void Main (string[] args)
		{
			if (args.Length < 1) {
				Console.WriteLine ("usage: mono LabradorMibWalk.exe IP [community]");
				return;
			}
			LabradorPrinter prn = new LabradorPrinter ();
			prn.ipAddress = args [0];
			if (args.Length > 1)
				prn.community = args [1];
			LabradorMibWalk walker = new LabradorMibWalk (prn);
			walker.walk (null, null);
			foreach (string line in walker.results)
				Console.WriteLine (line);
		}
	}

	public class LabradorMibWalk {
		/// <summary>
		/// The device being walked
		/// </summary>
		private LabradorPrinter prn;
		/// <summary>
		/// List of results
		/// </summary>
		public List<string> results = new List<string>();

		public LabradorMibWalk (LabradorPrinter prn) {
			this.prn = prn;
		}

		public void walk(object sender, DoWorkEventArgs evt){

			// limit the results
			int MAX_ITEMS = 10;
			int item_num = 0;

			BackgroundWorker worker = null;

			if(sender != null)
				worker = sender as BackgroundWorker;

			string next_oid = "1.3.1.6.1.2.1";
			// value of the next oid
			string value = "";

			// while we're under the max items
			while( item_num < MAX_ITEMS){

				// if the background worker exists and has been cancelled,
				// we should stop
				if(worker != null){
					if(worker.CancellationPending) {
						evt.Cancel = true;
						return;
					}
				}

				// make up to 4 attempts
				string[] response = new string[0];
				for(int i = 0; i < 4; i++ ){
					// get the snmp oid
					response = labrador_snmp.getNext(prn, next_oid);

					if(response.Length == 2)
						break;
				}

				// if we don't have 2 items out, then error out
				if(response.Length != 2)
					return;

				string line = String.Join(": ", response);

				next_oid = response[0];
				value = response[1].Trim();

				// check the value
				if( !( ! value.Equals("EndOfMibView", StringComparison.OrdinalIgnoreCase 	) &&
				   ! value.Equals("NoSuchName"  , StringComparison.OrdinalIgnoreCase 	) &&
				   ! value.Equals("Null"        , StringComparison.OrdinalIgnoreCase 	) &&
				   ! value.Equals("NoSuchInstance", StringComparison.OrdinalIgnoreCase )) ||
				    value.Equals("NoSuchObject", StringComparison.OrdinalIgnoreCase )){
					// no actual response, so increase the item num
					item_num++;
				}else {
					// we've got an actual response, so reset the item num
					item_num = 0;
				}
				// add the results into our list
				results.Add(line);

				if(worker != null)
					worker.ReportProgress(0);
			}
		}
	}
}
