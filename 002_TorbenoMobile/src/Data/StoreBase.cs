/*
 * Gives derived stores shared access to a database and a text serializer, both required and fixed
 * at construction.
 */
using System;
using Torbeno.Dto;

namespace Torbeno.Mobile.Data
{
    public abstract class StoreBase
    {
		private readonly IDatabase db;
		private readonly ITextSerializer serializer;

		protected IDatabase Db { get { return db; } }
		protected ITextSerializer Serializer { get { return serializer; } }

		#region Constructor

        public StoreBase(IDatabase db, ITextSerializer serializer)
		{
            // Null arguments fail here, so Db and Serializer are never null afterwards.
            if (db == null)
                throw new ArgumentNullException("db");
			if (serializer == null)
				throw new ArgumentNullException("serializer");

			this.db = db;
			this.serializer = serializer;
		}

		#endregion
    }
}
