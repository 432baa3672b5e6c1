/*
 * Self-test of the mail archive as saved data. It merges one finished sale and round-trips it
 * through Model's JSON. It checks that the ledger and silver reports stay empty, and that
 * Model.Validate refuses a duplicate, a negative amount and a non-trade type. It checks that an
 * old version-2 save loads with no mail, that the reader channel refuses a repeated notice, and
 * that item labels resolve.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AldeTro;

namespace ZalviVan {
  public static class MailChecks {
    static int count;
    static void Check(bool b,string n){ if(!b) throw new Exception(n); count++; Console.WriteLine("OK : "+n); }
    static void Reject(Action a,string n){ bool b=false; try{ a(); }catch{b=true;} Check(b,n); }
    public static void Run() {
      string now=DateTime.UtcNow.ToString("o");
      var trade=new MailTrade{Id=1,Type=MailRules.Types[1],At=now,Item="T4_BAG",Quantity=2,OrderQuantity=2,Amount=2000,UnitPrice=1000};
      var data=new Data();
      data.MarketMails=MailRules.Merge(data.MarketMails,new[]{trade},"Alice","Europe",now).Records;
      var loaded=Model.ReadData(Model.Json().Serialize(data));
      Check(loaded.MarketMails.Count==1 && loaded.MarketMails[0].Amount==2000,"Courriers conservés après sauvegarde et relecture");
      Check(loaded.Ledger.Count==0 && loaded.SilverReports.Count==0,"Vente postale ne modifie ni le journal ni le bilan du portefeuille");
      // Adding the same record object twice gives two rows with one owner key.
      data.MarketMails.Add(data.MarketMails[0]); Reject(()=>Model.Validate(data),"Double courrier dans une sauvegarde refusé");
      // RemoveAt(1) restores a single row before the next broken field is tried.
      data.MarketMails.RemoveAt(1); data.MarketMails[0].Amount=-1; Reject(()=>Model.Validate(data),"Montant de courrier négatif refusé");
      data.MarketMails[0].Amount=2000; data.MarketMails[0].Type="PLAYER_MESSAGE"; Reject(()=>Model.Validate(data),"Type de courrier personnel refusé dans l’archive");
      Check(Model.ReadData("{\"Version\":2,\"Sessions\":[],\"Ledger\":[],\"Combats\":[],\"Routes\":[]}").MarketMails.Count==0,"Ancien carnet sans courrier fictif");
      // The snapshot's rows array is empty, so only the mail batch is under test.
      var snapshot=new LiveCombatSnapshot{type="snapshot",player="Alice",rows=new LiveCombatRow[0],mail=new MailBatch{Rows=new List<MailTrade>{trade}}};
      CombatReaderClient.Validate(snapshot); Check(true,"Canal du lecteur accepte les avis commerciaux valides");
      snapshot.mail.Rows.Add(trade); Reject(()=>CombatReaderClient.Validate(snapshot),"Doublon de courrier sur le canal refusé");
      // Either apostrophe form is accepted for the French item name.
      Check(MailItems.Label("T5_MEAL_OMELETTE")=="Omelette à l’oie"||MailItems.Label("T5_MEAL_OMELETTE")=="Omelette à l'oie","Nom français de l’objet chargé");
      Check(MailItems.Label("T4_BAG@1").Contains(".1"),"Enchantement de l’objet conservé");
      Console.WriteLine(count+" contrôles sauvegarde courrier réussis.");
    }
  }
}
