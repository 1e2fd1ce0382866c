/*
 * Chooses one quick view card layout for a report by fitting the report's attributes into the
 * positions each configured card offers, then scoring how well each card fits.
 * PrepareAndGetQuickViewCardData drives the flow: it resets state, loads attributes grouped by
 * priority into a QuickCardAttributesCache, and picks candidate cards either from the requested
 * name or through primaryLevelFiltering. It then places attributes on each candidate with
 * AddScoresToCards and FindScoreForCard and returns the winner from GetSelectedCardObj. Every
 * placement test goes through ConditionsForPositionMatching, which checks type and
 * placeholder-style rules and records each position as selected or unselected in dictionaries held
 * on the instance. Because these dictionaries are shared and reset at fixed steps, the methods
 * rely on this call order, and concurrent searches on one instance would share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Essentials.QuickCard.Configuration;


namespace Zalmevan.ProductCore.Essentials.QuickCard
{
    public class QuickCardSearch
    {
        //Selected Positions are positions that are anway fixed by it is own if there is any option to sent it into another card
        private const String defaultAttrMatchKey = "dataType";
        /// <summary>
        /// Card name to positions already filled in the current pass; ConditionsForPositionMatching
        /// rejects these positions outright. Reset at the start of primaryLevelFiltering and
        /// AddScoresToCards.
        /// </summary>
        public Dictionary<string, List<int>> selectedPositions { get; set; }

        //unSelectedPositions is the positions that are not selected in own card and can be placed in other card
        public Dictionary<string, Dictionary<int, List<int>>> unSelectedPositions { get; set; }

        /// <summary>
        /// Priority to non-optional positions that rejected an attribute. It is not keyed by card,
        /// so CheckForMatchingPosition and FindScoreForCard clear it before working on each card.
        /// </summary>
        private Dictionary<int, List<int>> unselectedNonOptionalPositions { get; set; }

        //to which card this item is going to be added is selectedCard
        public HashSet<String> selectedCards { get; set; }

        /// <summary>
        /// Per-card running scores filled by FindScoreForCard and compared in GetSelectedCardObj;
        /// an entry stays here even when its card is dropped from QuickViewCards.
        /// </summary>
        public Dictionary<string, ScoreObj> cardScores { get; set; }

        /// <summary>
        /// Card name to position to placed value, which is either an attribute's groupedAttrs
        /// object or an Attributes instance built by AddQuickViewCardObj.
        /// </summary>
        public Dictionary<string, Dictionary<int, object>> QuickViewCards { get; set; }

        private Dictionary<string, Dictionary<int, List<QuickCardAttributesCache.cardObj>>> nonPlacedAttributes { get; set; }
        
        /// <summary>
        /// Selects which card set of QuickCardConfigCache.quickViewCard every lookup in this class
        /// reads; it is never assigned here, so the caller must set it before a search.
        /// </summary>
        public QvModes searchingMode { get; set; }

        public QuickCardSearch()
        {
            selectedPositions = new Dictionary<string, List<int>>();
            unSelectedPositions = new Dictionary<string, Dictionary<int, List<int>>>();
            unselectedNonOptionalPositions = new Dictionary<int, List<int>>();
            selectedCards = new HashSet<string>();
            cardScores = new Dictionary<string, ScoreObj>();
            QuickViewCards = new Dictionary<string, Dictionary<int, object>>();
            nonPlacedAttributes = new Dictionary<string, Dictionary<int, List<QuickCardAttributesCache.cardObj>>>();
        }

        /// <summary>
        /// Resets the same seven collections the constructor creates, so the next request starts
        /// with no leftover selections, scores or placements.
        /// </summary>
        private void reinitCache()
        {
            selectedPositions = new Dictionary<string, List<int>>();
            unSelectedPositions = new Dictionary<string, Dictionary<int, List<int>>>();
            unselectedNonOptionalPositions = new Dictionary<int, List<int>>();
            selectedCards = new HashSet<string>();
            cardScores = new Dictionary<string, ScoreObj>();
            QuickViewCards = new Dictionary<string, Dictionary<int, object>>();
            nonPlacedAttributes = new Dictionary<string, Dictionary<int, List<QuickCardAttributesCache.cardObj>>>();
        }
        
        /// <summary>
        /// Narrows selectedCards to cards that can hold every attribute of each priority in the
        /// range. Positions matched for a card stay in selectedPositions across priorities, so a
        /// slot used by a priority 1 attribute cannot be reused by a priority 2 attribute.
        /// </summary>
        public void primaryLevelFiltering(QuickCardAttributesCache QuickCardAttributesCache, int startingPriority = 1, int endingPriority = 2)
        {
            // Initialize the starting card selection
            try
            {
                selectedCards = new HashSet<string>();
                HashSet<string> selectedList = new HashSet<string>();
                selectedPositions = new Dictionary<string, List<int>>();
                // The bounds are inclusive; a priority missing from cardResult is skipped without
                // affecting the selection.
                for (int i = startingPriority; i <= endingPriority; i++)
                {
                    if (QuickCardAttributesCache.cardResult.ContainsKey(i))
                    {
                        var items = QuickCardAttributesCache.cardResult[i];
                        selectedList = CheckForMatchingPosition(items, i);

                        // The first priority seeds the set; for example priority 1 giving
                        // {contact, user} and priority 2 giving {user, group} leaves {user} after
                        // the intersection below.
                        if (!selectedCards.Any() && i == 1)
                        {
                            selectedCards = selectedList;
                        }
                        else
                        {
                            // Once the set is empty, later priorities only log an error, because
                            // intersecting with an empty set could never restore it. This also
                            // happens when priority 1 is absent or matched no card.
                            if (!selectedCards.Any())
                            {
                                Log.Error("SELECTED QUICK VIEW CARDS ARE EMPTY At first level filtering");
                            }
                            else
                            {
                                selectedCards.IntersectWith(selectedList);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }


        /// <summary>
        /// CheckForMatchingPosition is where we are matching the positions with predefined quickviewcardposition
        /// matching the selected position -  to filter what card we are going to add this given attribute
        /// </summary>
        /// <param name="attrs"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public HashSet<String> CheckForMatchingPosition(List<QuickCardAttributesCache.cardObj> attrs, int priority)
        {
            // For each card of the current mode, a card qualifies when every attribute of this
            // priority fits a position at priority-1, priority or priority+1. Each successful
            // match marks its position as selected through ConditionsForPositionMatching, so
            // matches consume slots.
            try
            {
                HashSet<string> SelectedViewCards = new HashSet<string>();
                var itemWasNotPlaced = new Dictionary<int, List<QuickCardAttributesCache.cardObj>>();

                //for iterating the card names to filter the attributes fro adding to the each card
                //for example contact , user or group
                foreach (var CardAndConfig in QuickCardConfigCache.quickViewCard[searchingMode])
                {
                    if (!selectedPositions.ContainsKey(CardAndConfig.Key))
                    {
                        selectedPositions[CardAndConfig.Key] = new List<int>();
                    }

                    // Cleared per card so attributes that failed on one card do not count against
                    // the next.
                    itemWasNotPlaced.Clear();

                    //Preparing the sample data to filter attribute to all possible available card
                    if (itemWasNotPlaced.NotContainsKey(priority))
                    {
                        itemWasNotPlaced[priority] = new List<QuickCardAttributesCache.cardObj>();
                    }

                    // Drops the non-optional positions the previous card recorded for this
                    // priority, because that dictionary is shared by all cards.
                    if (unselectedNonOptionalPositions.ContainsKey(priority) &&
                        (unselectedNonOptionalPositions[priority]).Any())
                    {
                        unselectedNonOptionalPositions[priority] = new List<int>();
                    }

                    bool SelectedInCurrentPriority = false;

                    //iterating all the attributes in the currentPriority
                    var cardsQuickConfigObject = new QuickCardConfig();
                    foreach (var attrs_item in attrs)
                    {
                        //Check if this attribute should be picked higher priority
                        cardsQuickConfigObject = CheckMatchInPriority(CardAndConfig.Key, attrs_item, priority - 1);
                        if (cardsQuickConfigObject != null)
                        {
                            SelectedInCurrentPriority = true;
                            continue;
                        }

                        cardsQuickConfigObject = CheckMatchInPriority(CardAndConfig.Key, attrs_item, priority);
                        if (cardsQuickConfigObject != null)
                        {
                            SelectedInCurrentPriority = true;
                            continue;
                        }

                        //Check if this attribute should be picked lower priority
                        cardsQuickConfigObject = CheckMatchInPriority(CardAndConfig.Key, attrs_item, priority + 1);
                        if (cardsQuickConfigObject != null)
                        {
                            SelectedInCurrentPriority = true;
                            continue;
                        }

                        //Add attribute to nonselected
                        itemWasNotPlaced[priority].Add(attrs_item);
                    }
                    

                    // A card is only taken when nothing was left over and at least one attribute
                    // matched, so an empty attribute list selects no card.
                    if ((itemWasNotPlaced[priority].Any() == false) && SelectedInCurrentPriority)
                    {
                        SelectedViewCards.Add(CardAndConfig.Key);
                    }
                }

                return SelectedViewCards;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return new HashSet<string>();
        }
        
        /// <summary>
        /// Collects the position numbers of all configs a card has at one priority. A missing mode,
        /// card or priority throws inside the loop, is logged, and yields an empty list.
        /// </summary>
        public List<int> GetAllPositionsOFCardPriority(string cardName, int priority)
        {
            try
            {
                List<int> positions = new List<int>();
                foreach (var cardConfigList in QuickCardConfigCache.quickViewCard[searchingMode][cardName][priority])
                {
                    positions.Add(cardConfigList.position);

                }

                return positions;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new List<int>();
        }

        //Place filtering based on the attribute type and matching condition
        public bool ConditionsForPositionMatching(QuickCardConfig cardConfig, string cardName, QuickCardAttributesCache.cardObj attr)
        {
            try
            {
                var condtionType = false;
                var condtionPlaceholderStyle = true;

                //initializations
                if (unSelectedPositions.ContainsKey(cardName) && (unSelectedPositions[cardName]).NotContainsKey(cardConfig.priority))
                {
                    unSelectedPositions[cardName][cardConfig.priority] =
                        GetAllPositionsOFCardPriority(cardName, cardConfig.priority);
                }

                if (unselectedNonOptionalPositions.NotContainsKey(cardConfig.priority))
                {
                    unselectedNonOptionalPositions[cardConfig.priority] = new List<int>();
                }


                // An occupied position is rejected before any rule is evaluated and is not
                // recorded as unselected.
                if (selectedPositions.ContainsKey(cardName) && (selectedPositions[cardName]).Contains(cardConfig.position))
                {
                    return false;
                }

                // Condition type
                if (cardConfig.allowedType.Any())
                {
                    condtionType = GetSplittedAttributeTypeName(attr, cardConfig , true);
                }
                else if (cardConfig.deniedType.Any())
                {
                    condtionType = GetSplittedAttributeTypeName(attr, cardConfig, false);
                }
                else
                {
                    // With neither list set, the defaults deny grouped (association) attributes,
                    // plus photos below priority 1. These entries are added to the config's own
                    // deniedType list, so later calls on the same config object take the denied
                    // branch above.
                    cardConfig.deniedType.Add("association");
                    if (cardConfig.priority > 1)
                    {
                        cardConfig.deniedType.Add("photo");
                    }
                    // With an empty allowed list the allowed check passes, subject only to the
                    // icon rule, so the result hinges on the denied check.
                    condtionType = (GetSplittedAttributeTypeName(attr, cardConfig, true) && GetSplittedAttributeTypeName(attr, cardConfig, false));
                }

                // Condition for placeholder style
                if (attr.attrObj != null)
                {
                    // Placeholder rules come from the attribute, not the card. Every allowed style
                    // must name a true bool property on the config, while no denied style may name
                    // one.
                    if ((attr.attrObj.allowedPlaceholderStyles).Any())
                    {
                        condtionPlaceholderStyle = (attr.attrObj.allowedPlaceholderStyles)
                            .All(styles => checkPlaceholderConditions(styles, cardConfig));
                    }
                    else if ((attr.attrObj.deniedPlaceholderStyles).Any())
                    {
                        condtionPlaceholderStyle = (attr.attrObj.deniedPlaceholderStyles)
                            .All(styles => !checkPlaceholderConditions(styles, cardConfig));
                    }
                }

                // if all condition satisfied
                if (condtionType && condtionPlaceholderStyle)
                {
                    //added to selected
                    if (unSelectedPositions.ContainsKey(cardName) && unSelectedPositions[cardName].ContainsKey(cardConfig.priority))
                    {
                        if (unSelectedPositions[cardName][cardConfig.priority].Contains(cardConfig.position))
                        {
                            unSelectedPositions[cardName][cardConfig.priority].Remove(cardConfig.position);
                        }
                    }

                    if (unselectedNonOptionalPositions.ContainsKey(cardConfig.priority))
                    {
                        if ((unselectedNonOptionalPositions[cardConfig.priority]).Contains(cardConfig.position))
                        {
                            unselectedNonOptionalPositions[cardConfig.priority].Remove(cardConfig.position);
                        }
                    }

                    selectedPositions[cardName].Add(cardConfig.position);
                    return true;
                }

                // if not satisfied and position Not contains - add to unselected
                if (unSelectedPositions.ContainsKey(cardName) && (unSelectedPositions[cardName]).ContainsKey(cardConfig.priority) && !((unSelectedPositions[cardName][cardConfig.priority].Contains(cardConfig.position))))
                {
                    unSelectedPositions[cardName][cardConfig.priority].Add(cardConfig.position);
                }

                if (!(cardConfig.isOptional))
                {
                    if (!(unselectedNonOptionalPositions[cardConfig.priority]).Contains(cardConfig.position))
                        unselectedNonOptionalPositions[cardConfig.priority].Add(cardConfig.position);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Reads the property named by style from the config by reflection and casts it to bool. A
        /// missing property or a non-bool value throws, is logged and gives false, so an unknown
        /// denied style never blocks a position.
        /// </summary>
        public bool checkPlaceholderConditions(String style, QuickCardConfig cardInfo)
        {
            try
            {
                var value = (bool)cardInfo.GetType().GetProperty(style).GetValue(cardInfo);
                return value;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return false;
        }

        /// <summary>
        /// Tests an attribute against the allowed or denied type list of a config. The return means
        /// "passes this list": true when an allowed entry matches or when no denied entry matches.
        /// </summary>
        public bool GetSplittedAttributeTypeName(QuickCardAttributesCache.cardObj attr, QuickCardConfig cardConfig, bool isAllowedType)
        {

            string objectType = "";
            string propertyValue = "";
            var finalRes = false;
            List<string> types = isAllowedType ? cardConfig.allowedType : cardConfig.deniedType;
            try
            {
                var checkingReturnValue = false;

                //Its skip types configuration because of no valid condition if the list empty
                if (types.Any())
                {
                    foreach (var x in types)
                    {
                        objectType = "";
                        propertyValue = "";

                        // Rule formats: "object.value" compares the attribute property named
                        // object with value, and only the first two dot segments are used.
                        // "association" tests the grouped attribute type, and any other word is
                        // compared against dataType.
                        if (x.Contains('.'))
                        {
                            var values = x.Split('.');
                            objectType = values[0].Trim();
                            propertyValue = values[1].Trim();
                        }
                        else if (x == "association")
                        {
                            objectType = "association";
                        }
                        else
                        {
                            objectType = defaultAttrMatchKey;
                            propertyValue = x.Trim();
                        }

                        if (objectType.ToLower() == "association")
                        {
                            // A bare "association" matches any attribute with a non-empty grouped
                            // type; "association.x" additionally requires that type to equal x,
                            // ignoring case.
                            if(propertyValue.IsNullOrEmpty())
                            {
                                checkingReturnValue = !(attr.groupedAttrs.type.IsNullOrEmpty());
                            } else 
                            {
                                checkingReturnValue = !(attr.groupedAttrs.type.IsNullOrEmpty()) && attr.groupedAttrs.type.ToLower() == propertyValue.ToLower();
                            }
                        }
                        else
                        {
                            if (attr.attrObj != null)
                            {
                                // Reflection reads the named property as a string; a property that
                                // is missing or not a string throws, and the catch below returns
                                // false.
                                var result = (string)attr.attrObj.GetType().GetProperty(objectType).GetValue(attr.attrObj, null);
                                // A "datetime" rule also accepts "datetime-local". Other rules
                                // need a non-empty value equal to the rule, ignoring case.
                                if (propertyValue.ToLower() == "datetime")
                                {
                                    checkingReturnValue = result.ToLower() == "datetime" || result.ToLower() == "datetime-local";
                                } else
                                {
                                    checkingReturnValue = !(result.IsNullOrEmpty()) && result.ToLower() == propertyValue.ToLower();
                                }
                                
                            }
                        }

                        // The scan stops at the first matching entry, so objectType and
                        // propertyValue below still describe that entry.
                        if (checkingReturnValue)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    checkingReturnValue = true;
                }

                if (checkingReturnValue)
                {
                    finalRes = isAllowedType ? true : false;
                    var NegativeCondition =  isAllowedType ? cardConfig.deniedType : cardConfig.allowedType;
                    // Exception when the matching entry is inputType.ps-enums and the opposite
                    // list contains "bool". With ps-enums allowed and "bool" denied, a bool
                    // attribute fails; with ps-enums denied and "bool" allowed, a bool attribute
                    // passes.
                    if (objectType == "inputType" && propertyValue == "ps-enums")
                    {
                        if (NegativeCondition.Contains("bool"))
                        {
                            finalRes = attr.attrObj.dataType == "bool" ? !isAllowedType : isAllowedType;
                        }                        
                    }
                    if (finalRes)
                    {
                        // Cards that support only icons further require the attribute object to
                        // carry a non-empty icon. This check runs only on the matched path.
                        finalRes = cardConfig.onlyIconSupport ? ((attr.attrObj != null) && !(attr.attrObj.icon.IsNullOrEmpty())) : finalRes;
                    }
                }
                else
                {
                    // No entry matched: an allowed list fails and a denied list passes.
                    finalRes = !(isAllowedType ? true : false);
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return finalRes;
        }
        
        /// <summary>
        /// Places the attributes onto each listed card and keeps only cards whose fit is
        /// acceptable. The results are left in QuickViewCards and cardScores; the returned list is
        /// empty on both paths.
        /// </summary>
        public List<string> AddScoresToCards(HashSet<string> cardList, QuickCardAttributesCache QuickCardAttributesCache, bool isAllColumnsMandatory = false)
        {
            try
            {
                selectedPositions.Clear();
                unselectedNonOptionalPositions.Clear();
                QuickViewCards = new Dictionary<string, Dictionary<int, object>>();
                cardScores = new Dictionary<string, ScoreObj>();

                //Taken one by one card name to check for scores
                foreach (var card in cardList.ToList())
                {
                    QuickViewCards[card] = new Dictionary<int, object>();

                    cardScores[card] = new ScoreObj();

                    // A fresh entry enables unselected-position tracking for this card in
                    // ConditionsForPositionMatching, starting from no open slots.
                    unSelectedPositions[card] = new Dictionary<int, List<int>>();

                    //Find score for this card
                    var nonPlacedData = FindScoreForCard(card, QuickCardAttributesCache);


                    //if there is no data as left and if all required card has value
                    var nonOptionalCardEmpty = QuickCardConfigCache.cardsNonOptionalPositionalPositions[card].Where(position => !QuickViewCards[card].ContainsKey(position));
                    // A card is dropped only when some attribute stayed unplaced and either a
                    // non-optional position is empty or all columns are mandatory. A card that
                    // placed every attribute is kept even when mandatory positions remain empty.
                    if (nonPlacedData.Count() != 0 && (nonOptionalCardEmpty.Any() || isAllColumnsMandatory))
                    {
                        //card has no optionals that is not placed
                        QuickViewCards.Remove(card);
                    }
                }
                
                return new List<string>();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new List<string>();
        }

        /// <summary>
        /// No guard here; a missing mode or card throws to the caller, whose catch logs it.
        /// </summary>
        public Dictionary<int, List<QuickCardConfig>> GetCardConfigByCardName(string cardName)
        {
            return QuickCardConfigCache.quickViewCard[searchingMode][cardName];
        }
        
        //Used to find score for each db card from database
        private Dictionary<int, List<QuickCardAttributesCache.cardObj>> FindScoreForCard(string cardName, QuickCardAttributesCache QuickCardAttributesCache)
        {
            try
            {
                var cardResult = QuickCardAttributesCache.cardResult;
                var itemWasNotPlaced = new Dictionary<int, List<QuickCardAttributesCache.cardObj>>();
                var cardConfigListByCard = GetCardConfigByCardName(cardName);
                var cardsQuickConfigObject = new QuickCardConfig();


                if (!selectedPositions.ContainsKey(cardName))
                {
                    selectedPositions[cardName] = new List<int>();
                }

                itemWasNotPlaced.Clear();
                // Clears the non-optional positions left by the previous card, because this
                // dictionary is shared across cards.
                unselectedNonOptionalPositions.Clear();
                //Iterate the cards one by one - suppose card has size - 4 and we start iterating primary container
                foreach (var attrs in cardResult)
                {
                    var priority = attrs.Key;

                    //Preparing the sample data to filter attribute to all possible available card
                    if (itemWasNotPlaced.NotContainsKey(priority))
                    {
                        itemWasNotPlaced[priority] = new List<QuickCardAttributesCache.cardObj>();
                    }

                    //Taken all attributes loop
                    foreach (var attrs_item in attrs.Value)
                    {
                        bool isPlaced = false;
                        // Attributes with a named, non-empty group always earn the full score of
                        // 10 in FindScoreForPriotity.
                        bool hasGroupedAttrs = (attrs_item.groupedAttrs != null) && !attrs_item.groupedAttrs.name.IsNullOrEmpty() && (attrs_item.groupedAttrs.data != null) && (attrs_item.groupedAttrs.data.Count > 0);

                        //if it can be fixed in the given priorities with unselected positions
                        //Attribute place assign by condition category|key|type
                        foreach (var unselected_position_item in unSelectedPositions[cardName])
                        {
                            // Iterates a copy because ConditionsForPositionMatching removes
                            // positions from or adds them to this same list while the loop runs.
                            foreach (var position in unselected_position_item.Value.ToList())
                            {
                                if (!QuickViewCards[cardName].ContainsKey(position))
                                {
                                    var cardConfigMatch = QuickCardConfigCache.quickViewCardByPosition[cardName][position];
                                    isPlaced = ConditionsForPositionMatching(cardConfigMatch, cardName, attrs_item);

                                    if (isPlaced)
                                    {
                                        itemWasNotPlaced[priority].Remove(attrs_item);
                                        //Score calculation
                                        int score_obtained = FindScoreForPriotity(attrs_item.priority, hasGroupedAttrs);
                                        cardScores[cardName].obtainedScore += score_obtained;
                                        // Penalty for an off-priority placement. For example, a
                                        // priority 3 attribute (score 6) placed in a leftover
                                        // priority 1 slot (score 10) adds 6 obtained and 4
                                        // negative; a grouped attribute scores 10 there and adds
                                        // no penalty.
                                        cardScores[cardName].negativeScore +=
                                            (FindScoreForPriotity(unselected_position_item.Key, false) - score_obtained);
                                        AddQuickViewCardObj(position, cardName, attrs_item);
                                        // Breaks out of both loops so one attribute fills at most
                                        // one position.
                                        break;
                                    }
                                }
                            }

                            if (isPlaced)
                            {
                                break;
                            }
                        }


                        //if not placed in the given priorities with unselected positions let's try to place it anywhere unoccuppied
                        if (isPlaced)
                        {
                            continue;
                        }
                        
                        // Second pass runs only when the attribute's object is not already among
                        // this card's placed values.
                        if (!QuickViewCards[cardName].Values.Contains(attrs_item.attrObj))
                        {
                            if (cardConfigListByCard.ContainsKey(attrs_item.priority))
                            {
                                // Own priority first, with full score. Every config that rejects
                                // the attribute is recorded as open, which feeds the first pass
                                // for later attributes.
                                cardsQuickConfigObject = CheckMatchInPriority(cardName, attrs_item, attrs_item.priority);

                                if (cardsQuickConfigObject != null)
                                {
                                    isPlaced = true;
                                    unSelectedPositions[cardName][attrs_item.priority].Remove(cardsQuickConfigObject.position);
                                    int SameCardPlacedScore =
                                        FindScoreForPriotity(attrs_item.priority, hasGroupedAttrs);
                                    cardScores[cardName].obtainedScore += SameCardPlacedScore;
                                    AddQuickViewCardObj(cardsQuickConfigObject.position, cardName, attrs_item);
                                }
                                else
                                {
                                    //Lower priority matching
                                    cardsQuickConfigObject = CheckMatchInPriority(cardName, attrs_item, attrs_item.priority + 1);

                                    if (cardsQuickConfigObject != null)
                                    {
                                        itemWasNotPlaced[priority].Remove(attrs_item);
                                        unSelectedPositions[cardName].Remove(cardsQuickConfigObject.position);
                                        int SideCardPlacedScore =
                                            FindScoreForPriotity(attrs_item.priority + 1, hasGroupedAttrs);
                                        cardScores[cardName].obtainedScore += SideCardPlacedScore;
                                        AddQuickViewCardObj(cardsQuickConfigObject.position, cardName, attrs_item);
                                        isPlaced = true;
                                    }
                                }
                            }
                        }

                        //EOF - check already match fixing
                        if (!isPlaced)
                        {
                            //List of attributes that was not placed
                            itemWasNotPlaced[attrs_item.priority].Add(attrs_item);
                        }
                    }

                    // for removing the empty attributes sections - cards section
                    if (itemWasNotPlaced[priority].Count() == 0)
                    {
                        itemWasNotPlaced.Remove(priority);
                    }
                }

                return itemWasNotPlaced;
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new Dictionary<int, List<QuickCardAttributesCache.cardObj>>();
        }

        /// <summary>
        /// Stores the value for a filled position. A grouped attribute is stored as its
        /// groupedAttrs object; otherwise the attribute object is turned into Attributes through a
        /// JSON round trip, and customAttributeName, when set, replaces its display name.
        /// Dictionary.Add throws on an occupied position; that exception is logged here and does
        /// not reach the caller.
        /// </summary>
        private void AddQuickViewCardObj(int position, string cardName, QuickCardAttributesCache.cardObj attr)
        {
            try
            {
                if (attr.groupedAttrs.type != null)
                {
                    QuickViewCards[cardName].Add(position, attr.groupedAttrs);
                }
                else
                {
                    var attributeInstnace =
                        attr.attrObj.ToJsonString().DeserializeFromJson<Attributes>(true, false);
                    if (!(attr.customAttributeName.IsNullOrEmpty()))
                        attributeInstnace.attributeDisplayName = (attr.customAttributeName);

                    QuickViewCards[cardName].Add(position, attributeInstnace);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
        }

        //FindScoreForPriotity - will be used to get the score for each priority in cards
        public int FindScoreForPriotity(int priority, bool addMaxScore = false)
        {
            var score = 0;
            try
            {
                int maxScore = 10;
                int minScore = 1;

                if (addMaxScore)
                {
                    return maxScore;
                }

                //calculating score based on priorities
                if ((priority > 0) && (priority <= 4))
                {
                    score = maxScore - ((priority - 1) * 2);
                }
                else if (priority > 4)
                {
                    score = 4 - (priority - 4);
                    if (!(score > 0))
                    {
                        score = minScore;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return score;
        }

        //GetSelectedCardObj will be run to return the selected cards data
        //If more than one card -then -> we will check with scores between cards to get the optimized card
        public Dictionary<string, Dictionary<int, object>> GetSelectedCardObj()
        {
            try
            {
                if (QuickViewCards.Count == 1)
                {
                    return QuickViewCards;
                }

                if (QuickViewCards.Count > 1)
                {
                    string selectedName = "";
                    int highestPriorityScore = 0;
                    foreach (var name in QuickViewCards.Keys)
                    {
                        var obj = cardScores[name];
                        int score = obj.obtainedScore - obj.negativeScore;

                        // The empty-name check ensures the first card is taken even when every net
                        // score is zero or negative.
                        if (selectedName == "" || score > highestPriorityScore)
                        {
                            selectedName = name;
                            highestPriorityScore = score;
                        }
                        else if (highestPriorityScore == score)
                        {
                            if (cardScores[selectedName].obtainedScore < cardScores[name].obtainedScore)
                            {
                                selectedName = name;
                                highestPriorityScore = score;
                            }
                        }
                    }

                    return new Dictionary<string, Dictionary<int, object>> { { selectedName, QuickViewCards[selectedName] } };
                }

                // Reached only when no card survived; the empty dictionary below is then returned.
                Log.Error("No quick view cards are selected ");

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new Dictionary<string, Dictionary<int, object>>();
        }

        // COntroller entry for getting quickview fore the given report
        public Dictionary<string, Dictionary<int, object>> PrepareAndGetQuickViewCardData(int reportId, QuickCardAttributesCache.QuickViewParams quickViewParams)
        {
            try
            {
                var QuickCardAttributesCache = new QuickCardAttributesCache();
                
                // Static client mode is only served for a named card, so a missing name stops the
                // request before any state is touched.
                if (quickViewParams.mode == QvModes.StaticClient && string.IsNullOrEmpty(quickViewParams.cardName))
                {
                    Log.Error("For Quickview mode staticClient , cardName is an mandatory argument");
                    return new Dictionary<string, Dictionary<int, object>>();
                }

                // State is reset before attributes are loaded so nothing from a previous request
                // on this instance affects the search.
                reInitCache(QuickCardAttributesCache);
                
                QuickCardAttributesCache.getCardAttributes(reportId, quickViewParams);

                //choosing selected mode 

                if (!string.IsNullOrEmpty(quickViewParams.cardName))
                {
                    if (selectedCards == null)
                    {
                        selectedCards = new HashSet<string>();
                    }

                    selectedCards.Add(quickViewParams.cardName);
                }
                else
                {
                    // filter the quick card by default lightning mode
                    primaryLevelFiltering(QuickCardAttributesCache, 1, 2);
                }
                

                //adding scores and filter the qv cards with scores
                if (selectedCards.Any())
                {
                    AddScoresToCards(selectedCards,
                        QuickCardAttributesCache,isAllColumnsMandatory: quickViewParams.isAllColumnsMandatory);
                }

                //filter card with score if no cards are not selected
                if (!QuickViewCards.Any() && (!(quickViewParams.mode == QvModes.StaticClient)))
                {
                    AddScoresToCards(
                        new HashSet<string>(QuickCardConfigCache.quickViewCard[searchingMode].Keys),
                        QuickCardAttributesCache, isAllColumnsMandatory: quickViewParams.isAllColumnsMandatory);
                }

                Log.Enabled("Applying score for quick view cards...." + QuickViewCards.ToJsonString());

                return GetSelectedCardObj();
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return new Dictionary<string, Dictionary<int, object>>();
        }

        /// <summary>
        /// Resets both this search's collections and the attribute cache's own state.
        /// </summary>
        private void reInitCache(QuickCardAttributesCache QuickCardAttributesCache)
        {
            reinitCache();
            QuickCardAttributesCache.reinitCache();
        }

        /// <summary>
        /// Returns the first config at the given priority, in list order, that accepts the
        /// attribute; -1 means the attribute's own priority. Because the Find predicate updates the
        /// tracking collections, every config tested before the match is recorded as unselected and
        /// the matching one as selected. Returns null when the priority is absent, nothing matches,
        /// or a lookup throws.
        /// </summary>
        public QuickCardConfig CheckMatchInPriority(string cardName, QuickCardAttributesCache.cardObj attribute , int priority = -1)
        {
            try
            {
                if (priority == -1)
                {
                    priority = attribute.priority;
                }

                var congigCards = GetCardConfigByCardName(cardName);
                
                if (congigCards.ContainsKey(priority))
                {
                    return congigCards[priority]
                        .Find(x => ConditionsForPositionMatching(x, cardName,attribute));
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return null;
        }

        /// <summary>
        /// Running totals per card: obtainedScore sums placement points and negativeScore sums the
        /// penalties for using leftover slots of another priority.
        /// </summary>
        public class ScoreObj
        {
            public int obtainedScore { get; set; }
            public int negativeScore { get; set; }
        }

        /// <summary>
        /// Pairs a card name with a position-to-Attributes map, a typed shape of one QuickViewCards
        /// entry.
        /// </summary>
        public class QuickViewCardData
        {
            public string cardName { get; set; }
            public Dictionary<int, Attributes> data { get; set; }
        }
    }
}
