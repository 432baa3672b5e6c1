/*
 * Turns an exception into a French message for the user. An AggregateException is first unwrapped
 * to its inner exception. Cancellations and web errors get fixed texts, and anything else shows
 * its own message.
 */
using System;
using System.Net;

namespace ZalviVan {
 // Message lisible pour une opération qui a échoué.
 public static class OperationErrors {
  public static string Display(Exception error){
   if(error is AggregateException all&&all.InnerException!=null)error=all.InnerException;
   if(error is OperationCanceledException)return "Opération annulée ou délai dépassé. Réessaie dans un instant.";
   if(error is WebException)return "Service indisponible : vérifie ta connexion, puis réessaie.";
   return error.Message;
  }
 }
}
