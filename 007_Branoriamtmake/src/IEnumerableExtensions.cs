/*
 * Turns a null sequence into an empty one, so callers can enumerate it without a null check.
 */
using System.Collections.Generic;
using System.Linq;

namespace Branoria.mtmake {
  public  static  class IEnumerableExtensions {
    public static IEnumerable<TSource> CoalesceEnumerable<TSource>(this IEnumerable<TSource> source) {
      return source ?? Enumerable.Empty<TSource>();
    }
  }
}
