/*
 * Lets an IDynamicUpdatable entity be attached to its own session so that later property changes
 * are written by a flush. Call Load first, change the object, then DynamicUpdate to flush, and
 * finally UnLoad to optionally flush and then dispose the session; the session is held in
 * ProxyDBSession between calls.
 */
using NHibernate;
using NHibernate.Metadata;
using NHibernate.Proxy;
using NHibernate.Type;
using System;

namespace Zalmevan.ProductCore.Persistence.Extensions.DynamicUpdate
{
    public static class DynamicUpdateExtension
    {

        /// <summary>
        /// Does nothing when a session is already held. Otherwise it fetches the entity by its
        /// identifier in a new session and replaces the caller's reference with that session's
        /// unproxied instance, so edits made afterwards are tracked.
        /// </summary>
        public static void Load<T>(ref T obj)
         where T : class, IDynamicUpdatable
        {
            if (obj.ProxyDBSession == null)
            {
                ISession session = DBService.GetSession();

                Type type = obj.GetType();
                object proxyObj = session.Load(type, session.SessionFactory.GetClassMetadata(type).GetIdentifier(obj));

                if (proxyObj is INHibernateProxy hibernateProxy)
                {
                    hibernateProxy.HibernateLazyInitializer.Initialize();
                    obj = (T)session.GetSessionImplementation().PersistenceContext.Unproxy(proxyObj);
                }
                else
                {
                    obj = (T)proxyObj;
                }
                obj.ProxyDBSession = session;
            }
        }

        public static void DynamicUpdate<T>(this T obj)
            where T : class, IDynamicUpdatable
        {
            if (obj.ProxyDBSession != null)
            {
                obj.ProxyDBSession.Flush();
            }
        }

        public static void UnLoad<T>(this T obj, bool flush = true) where T : class, IDynamicUpdatable
        {
            if (obj.ProxyDBSession != null)
            {
                ISession session = obj.ProxyDBSession;
                if (flush)
                    session.Flush();
                session.Dispose();
                obj.ProxyDBSession = null;
            }
        }
    }
}
