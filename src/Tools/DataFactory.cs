/*
 * Wraps a UBIK environment with helpers that an XML import or export uses to find objects, link
 * them and move property values to and from strings. A lookup by key values builds one temporary
 * query per class and key-name set, caches it in qryDict and reuses it with new values, and caches
 * each object it finds in objDict by class, key names and values. SetPropertyValue parses a string
 * according to the property's type, and GetPropertyData turns a stored value back into a string
 * using matching conventions, such as "1" and "0" for booleans. Reset swaps the environment and
 * empties both caches, so cached queries and objects never outlive the environment they came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UBIK.Kernel;

namespace UBIK.Interface.Module.XML.Tools {
  public class DataFactory {

    #region UBIK Environment Property

    /// <summary>
    /// Set by the constructor or by Reset; queries and object lookups run against it.
    /// </summary>
    private UBIKEnvironment m_ubikEnvironment;

    /// <summary>
    /// Gets the <see cref="UBIK.Kernel.UBIKEnvironment"/> reference.
    /// </summary>
    public UBIKEnvironment UbikEnvironment {
      get { return m_ubikEnvironment; }
    }
    #endregion UBIK Environment Property

    #region Constructors
    public DataFactory(UBIKEnvironment ubikEnvironment) {
      // Field initializers run before this body, so both dictionaries already exist when Reset
      // clears them.
      this.Reset(ubikEnvironment);
    }

    /// <summary>
    /// Clears both caches when it swaps the environment, because GetObjectByUID would otherwise
    /// keep returning queries and objects cached from the previous environment.
    /// </summary>
    public void Reset(UBIKEnvironment ubikEnvironment) {
      m_ubikEnvironment = ubikEnvironment;
      qryDict.Clear();
      objDict.Clear();
    }
    #endregion Constructors

    #region Query and Object support
    /// <summary>
    /// One query per "&lt;class&gt;_&lt;key names joined by dots&gt;", reused for every lookup of
    /// the same class and key set.
    /// </summary>
    private Dictionary<string, UBIK.Kernel.Query> qryDict = new Dictionary<string, Query>();
    /// <summary>
    /// Found objects, keyed by "&lt;class&gt;_&lt;key names&gt;_&lt;values&gt;". Only hits are
    /// stored, so a key that found nothing is queried again on the next call.
    /// </summary>
    private Dictionary<string, RelationalObject> objDict = new Dictionary<string, RelationalObject>();

    #region Relations

    /// <summary>
    /// Sets the reference property refName on ubikObject to ubikRefObject and returns whether
    /// TrySetValue accepted it. Unlike the relation methods below, it does not save the object.
    /// </summary>
    public bool UpdateOrCreateReference(RelationalObject ubikObject, RelationalObject ubikRefObject, string refName) {
      return ubikObject.TrySetValue<BaseClass>(refName, ubikRefObject);
    }

    /// <summary>
    /// Updates a rel object with another rel object by creating a relation  
    /// </summary>
    /// <param name="ubikObject"></param>
    /// <param name="ubikSuperObject"></param>
    /// <param name="relationName"></param>
    /// <returns></returns>
    public bool UpdateOrCreateRelation(RelationalObject ubikObject, RelationalObject ubikSuperObject, string relationName) {
      // The relation is stored on the super object, so that object is the one saved. The return
      // value is the save result, not whether the relation was added.
      ubikSuperObject.AddRelation(relationName, ubikObject);
      return ubikSuperObject.ShallowSave();
    }

    /// <summary>
    /// With reverse true the two objects swap roles, so ubikObject becomes the owner that receives
    /// the relation and is saved.
    /// </summary>
    public bool UpdateOrCreateRelation(RelationalObject ubikObject, RelationalObject ubikSuperObject, string relationName, bool reverse) {
      if (reverse) {
        return UpdateOrCreateRelation(ubikSuperObject, ubikObject, relationName);
      } else {
        return UpdateOrCreateRelation(ubikObject, ubikSuperObject, relationName);
      }
    }

    /// <summary>
    /// Removes a relation from one object to another
    /// </summary>
    /// <param name="ubikObject"></param>
    /// <param name="ubikSuperObject"></param>
    /// <param name="relationName"></param>
    /// <returns></returns>
    public bool RemoveRelation(RelationalObject ubikObject, RelationalObject ubikSuperObject, string relationName) {
      // Mirrors UpdateOrCreateRelation: it removes the relation on the super object, then saves
      // that object and returns the save result.
      ubikSuperObject.RemoveRelation(relationName, ubikObject);
      return ubikSuperObject.ShallowSave();
    }
    #endregion Relations

    /// <summary>
    /// Searches and retrieves a RelationalObject based on a uid key
    /// </summary>
    /// <param name="keyNames"></param>
    /// <param name="uids"></param>
    /// <param name="logicalANDs"></param>
    /// <param name="metaClass"></param>
    /// <returns>null if not found</returns>
    public RelationalObject GetObjectByUID(string[] keyNames, string[] uids, bool[] logicalANDs, MetaClass metaClass) {
      Query qry;
      RelationalObject ubikObject = null;
      // uids and logicalANDs must be at least as long as keyNames, because both are indexed by
      // each key name's position. Example: class "Pump", keyNames {"Tag","Site"} and uids
      // {"P1","A"} give qryKey "Pump_Tag.Site" and objKey "Pump_Tag.Site_P1.A".
      string qryKey = metaClass.Name + "_" + string.Join(".", keyNames);
      string objKey = metaClass.Name + "_" + string.Join(".", keyNames) + "_" + string.Join(".", uids);
      // A cached object is returned without evaluating the query.
      if (!objDict.TryGetValue(objKey, out ubikObject)) {
        int i = 0;
        // On the first lookup for this class and key set, the query gets one equality criterion
        // per key, each joined by its logicalANDs flag, and is then cached.
        if (!qryDict.TryGetValue(qryKey, out qry)) {
          qry = Query.CreateTemporaryInstance(this.UbikEnvironment, metaClass);
          foreach (string keyName in keyNames) {
            qry.AddSearchCriterion<string>(keyName, -1, uids[i], QuerySearchItemOperator.qeiEqual, logicalANDs[i]);
            i++;
          }
          qryDict.Add(qryKey, qry);
        } else {
          // Later lookups only replace the search values on the cached query. The criteria and
          // their logical operators stay as first built, so logicalANDs is not read here. The Guid
          // is passed by ref only because SetSearchCriterion requires it and is not used
          // afterwards.
          Guid dummyGuid = new Guid();
          foreach (string keyName in keyNames) {
            qry.SetSearchCriterion<string>(keyName, uids[i], ref dummyGuid);
            i++;
          }
        }
        UBIKClassList<BaseClass> resultList = qry.Evaluate();
        // When several objects match, only the first result is used. When none match, ubikObject
        // stays null and nothing is cached.
        if (resultList.Count > 0) {
          ubikObject = (RelationalObject)resultList[0];
          objDict.Add(objKey, ubikObject);
        }
      }
      return ubikObject;
    }

    /// <summary>
    /// Searches and retrieves a RelationalObject based on a uid key
    /// </summary>
    /// <param name="guidValue"></param>
    /// <param name="metaClass"></param>
    /// <returns>null if not found</returns>
    public RelationalObject GetObjectByUID(Guid guidValue, MetaClass metaClass) {
      // Loads the object directly by Guid through the environment's data factory, bypassing both
      // caches. Any result that is not a RelationalObject, including null, yields null.
      BaseClass ubikObject = this.UbikEnvironment.UBIKDataFactory().GetBaseObject(metaClass, guidValue);
      if (ubikObject is RelationalObject) {
        return (RelationalObject)ubikObject;
      } else {
        return null;
      }
    }
    #endregion Query and Object support

    #region Property Value Read/Write from and to Objects

    /// <summary>
    /// Sets a value on a UBIK object as RelationalObject
    /// </summary>
    /// <param name="ubikObject"></param>
    /// <param name="baseProp"></param>
    /// <param name="value"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public bool SetPropertyValue(RelationalObject ubikObject, BaseProperty baseProp, string value, int index) {
      // Returns true only when the value was parsed and TrySetValue accepted it. A parse failure,
      // such as a malformed date or Guid, throws inside the try, and the empty catch turns it into
      // false.
      bool hasWritten = false;
      string propName = baseProp.Name;
      try {
        switch (baseProp.PropertyType) {
          case PropertyTypes.utBool:
            // An index of zero or more writes one element of a multi-value property; a negative
            // index writes the whole value.
            if (index >= 0) {
              // Only the exact string "1" sets true; "0", "true" and an empty string all set
              // false.
              hasWritten = ubikObject.TrySetValue<bool>(propName, index, (value.Equals("1")));
            } else {
              hasWritten = ubikObject.TrySetValue<bool>(propName, (value.Equals("1")));
            }
            break;
          case PropertyTypes.utDateTime:
            if (index >= 0) {
              // DateTime.Parse uses the current culture, unlike the float case below.
              hasWritten = ubikObject.TrySetValue<DateTime>(propName, index, DateTime.Parse(value));
            } else {
              hasWritten = ubikObject.TrySetValue<DateTime>(propName, DateTime.Parse(value));
            }
            break;
          case PropertyTypes.utFloat:
            if (index >= 0) {
              // Uses the invariant culture, so "3.5" parses to 3.5 on any machine locale, while
              // "3,5" throws and the method returns false.
              hasWritten = ubikObject.TrySetValue<double>(propName, index, double.Parse(value, CultureInfo.InvariantCulture));
            } else {
              hasWritten = ubikObject.TrySetValue<double>(propName, double.Parse(value, CultureInfo.InvariantCulture));
            }
            break;
          case PropertyTypes.utLargeString:
            if (index >= 0) {
              hasWritten = ubikObject.TrySetValue<string>(propName, index, value);
            } else {
              hasWritten = ubikObject.TrySetValue<string>(propName, value);
            }
            break;
          case PropertyTypes.utLocation:
            GeoInformation geoInfo;
            // An unparsable location is skipped and returns false without throwing.
            if (UBIK.Kernel.GeoInformation.TryParse(value, out geoInfo)) {
              if (index >= 0) {
                hasWritten = ubikObject.TrySetValue<GeoInformation>(propName, index, geoInfo);
              } else {
                hasWritten = ubikObject.TrySetValue<GeoInformation>(propName, geoInfo);
              }
            }
            break;
          case PropertyTypes.utObjectRef:
            // Always sets the whole value; index is not used for object references.
            hasWritten = ubikObject.TrySetValue<Guid>(propName, Guid.Parse(value));
            break;
          case PropertyTypes.utShort:
            int iValue;
            // Uses TryParse, so a non-numeric value returns false without reaching the catch.
            if (int.TryParse(value, out iValue)) {
              if (index >= 0) {
                hasWritten = ubikObject.TrySetValue<int>(propName, index, iValue);
              } else {
                hasWritten = ubikObject.TrySetValue<int>(propName, iValue);
              }
            }
            break;
          case PropertyTypes.utString:
            if (index >= 0) {
              hasWritten = ubikObject.TrySetValue<string>(propName, index, value);
            } else {
              hasWritten = ubikObject.TrySetValue<string>(propName, value);
            }
            break;
          case PropertyTypes.utText:
            if (index >= 0) {
              hasWritten = ubikObject.TrySetValue<string>(propName, index, value);
            } else {
              hasWritten = ubikObject.TrySetValue<string>(propName, value);
            }
            break;
          // These types are not written, so the method returns false for them.
          case PropertyTypes.utAny:
            break;
          case PropertyTypes.utCached:
            break;
          case PropertyTypes.utLast:
            break;
        }
      } catch {
      }
      return hasWritten;
    }

    /// <summary>
    /// Get the propert value as string type
    /// </summary>
    /// <param name="ubikObject"></param>
    /// <param name="propName"></param>
    /// <param name="index"></param>
    /// <param name="resultValue"></param>
    /// <param name="baseProp"></param>
    /// <returns></returns>
    private bool GetPropertyData(RelationalObject ubikObject, string propName, int index, out string resultValue, out BaseProperty baseProp) {
      // Reads one property and renders it as a string, using the same conventions that
      // SetPropertyValue parses. Returns true whenever the property exists and its value is not
      // null, even if resultValue stays null (utAny, a DateTime equal to MinValue, or a
      // large-string value that is not a string). Any exception, such as a failed cast, returns
      // false.
      baseProp = null;
      resultValue = null;
      object value = null;
      try {
        if (ubikObject.TryGetProperty(propName, out baseProp)) {
          if (index >= 0) {
            ubikObject.TryGetValue<object>(propName, index, out value);
          } else {
            ubikObject.TryGetValue<object>(propName, out value);
          }
          if (value != null) {
            switch (baseProp.PropertyType) {
              case PropertyTypes.utBool:
                // Mirrors SetPropertyValue: true becomes "1" and false becomes "0".
                if ((bool)value) {
                  resultValue = "1";
                } else {
                  resultValue = "0";
                }
                break;
              case PropertyTypes.utDateTime:
                if (value is DateTime) {
                  DateTime dTime = (DateTime)value;
                  // DateTime.MinValue counts as no date and leaves resultValue null. Otherwise the
                  // property's FormatString is used when set, and the current culture's default
                  // when it is not.
                  if (dTime > DateTime.MinValue) {
                    if (!String.IsNullOrEmpty(baseProp.FormatString)) {
                      resultValue = dTime.ToString(baseProp.FormatString);
                    } else {
                      resultValue = dTime.ToString();
                    }
                  }
                }
                break;
              case PropertyTypes.utFloat:
                // Uses the invariant culture, so 3.5 becomes "3.5" and reads back correctly
                // through SetPropertyValue.
                resultValue = Convert.ToString(value, CultureInfo.InvariantCulture);
                break;
              case PropertyTypes.utLargeString:
                if (value is string) {
                  resultValue = (string)value;
                }
                break;
              case PropertyTypes.utLocation:
                resultValue = value.ToString();
                break;
              case PropertyTypes.utObjectRef:
                // The stored value is cast to the referenced object, and that object's ID is
                // returned.
                resultValue = ((RelationalObject)value).ID;
                break;
              case PropertyTypes.utShort:
                resultValue = value.ToString();
                break;
              case PropertyTypes.utString:
                resultValue = value.ToString();
                break;
              case PropertyTypes.utText:
                resultValue = value.ToString();
                break;
              case PropertyTypes.utAny:
                break;
              // Types not listed above, such as utCached, fall back to ToString.
              default:
                resultValue = value.ToString();
                break;
            }
            return true;
          }
        }
      } catch {
      }
      return false;
    }
    /// <summary>
    /// Returns the string even when the property's value is not flagged as valid.
    /// </summary>
    public bool ForceGetPropertyValueAsString(RelationalObject ubikObject, string propName, int index, out string resultValue) {
      BaseProperty baseProp = null;
      resultValue = null;
      if (this.GetPropertyData(ubikObject, propName, index, out resultValue, out baseProp)) {
        return true;
      } else {
        return false;
      }
    }
    /// <summary>
    /// Behaves like ForceGetPropertyValueAsString but returns false when baseProp.ValueIsValid is
    /// false; resultValue is still filled in that case.
    /// </summary>
    public bool GetPropertyValueAsString(RelationalObject ubikObject, string propName, int index, out string resultValue) {
      BaseProperty baseProp = null;
      resultValue = null;
      if (this.GetPropertyData(ubikObject, propName, index, out resultValue, out baseProp)) {
        if (baseProp.ValueIsValid) {
          return true;
        }
      }
      return false;
    }

    #endregion Property Value Read/Write from and to Objects
  }
}
