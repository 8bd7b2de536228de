/*
 * Extension helpers that turn an exception's Data entries into "key: value" lines and search an
 * AggregateException's inner chain for given types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ValteTra.Helper
{
  public static class ExceptionHelper
  {
    public static IEnumerable<string> GetData(this Exception e)
    {
      if (e != null && e.Data != null)
      {
        foreach (DictionaryEntry keyValuePair in e.Data)
        {
          yield return $"{keyValuePair.Key}: {keyValuePair.Value}";
        }
      }
    }

    public static bool CheckIfAggregatedExceptionContains(this Exception e, params Type[] types)
    {
      // Only the first inner exception and its own InnerException chain are walked, with exact
      // type matches. Subclasses and other entries of InnerExceptions are not found.
      if (e == null || !(e is AggregateException))
        return false;
      var ex = e.InnerException;
      while (ex != null)
      {
        if (types.Any(t => ex.GetType() == t))
        {
          return true;
        }
        ex = ex.InnerException;
      }
      return false;
    }
  }
}
