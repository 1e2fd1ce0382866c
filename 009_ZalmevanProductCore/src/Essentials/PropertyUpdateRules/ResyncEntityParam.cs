/*
 * Groups what a resync of one costable entity needs: the entity, its type and an end time; the
 * constructor leaves partialProcess false unless set afterward.
 */
using System;
using Zalmevan.ProductCore.Entity.Costing;

namespace Zalmevan.ProductCore.Essentials.PropertyUpdateRules;

public class ResyncEntityParam{
    public ICostableEntity entity { get; set; }
    public DateTime endDateTime { get; set; }
    public Type entityType { get; set; }
    public bool partialProcess { get; set; }

    public ResyncEntityParam(ICostableEntity entity, DateTime endDateTime, Type entityType){
        this.entity = entity;
        this.endDateTime = endDateTime;
        this.entityType = entityType;
    }
}
