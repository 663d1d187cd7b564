/*
 * Builds a CommonLookupResDto from any object. The display text comes from its ToString and the Id
 * from a runtime-bound Id member. Extra key-value pairs come from properties marked with
 * AdditionalLookupKvAttribute, plus the first property marked with LookupAvatarPropAttribute.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Attributes;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BuildingBlocks.NoSql.Services
{
    internal static class LookupExtension
    {
        /// <summary>
        /// optional text , optional id , optional avatar
        /// </summary>
        public static CommonLookupResDto GetEntityLookupWithKv(this object item)
        {
            // Members are bound at runtime, so an item without a usable Id member fails here
            // rather than at compile time.
            dynamic dynamicItem = item;
            var lookupDto = new CommonLookupResDto
            {
                Text = dynamicItem.ToString(),
                Id = dynamicItem.Id
            };

            IEnumerable<PropertyInfo> lookupKvProps = item.GetType().GetProperties().AsQueryable()
                                                                .Where(f=>f.CustomAttributes.Any(f=>f.AttributeType == typeof(AdditionalLookupKvAttribute)));

            // Turns the filtered properties into an array once, so Length and the loop do not run
            // the reflection query again.
            var lookupProps = lookupKvProps as PropertyInfo[] ?? lookupKvProps.ToArray();

            if (lookupProps.Length != 0)
            {
                foreach (PropertyInfo lp in lookupProps)
                {
                    try
                    {
                        string text = lp.GetValue(item)?.ToString();
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            // Each entry is keyed by the property name. Null or blank values are
                            // left out, and a getter that throws only skips its own property.
                            lookupDto.Kv.TryAdd(lp.Name, text);
                        }
                    }
                    catch {}
                }
            }

            IEnumerable<PropertyInfo> avatarProp = item.GetType().GetProperties().AsQueryable()
                                                                .Where(f=>f.CustomAttributes.Any(f=>f.AttributeType == typeof(LookupAvatarPropAttribute)));
            var avatars = avatarProp as PropertyInfo[] ?? avatarProp.ToArray();
            if (avatars.Length != 0)
            {
                // Only the first marked property is used, under the key avatar. TryAdd keeps any
                // avatar entry already added by the loop above.
                var avatarKv = avatars.First();
                try
                {
                    string text = avatarKv.GetValue(item)?.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        lookupDto.Kv.TryAdd("avatar", text);
                    }
                }
                catch {}
            }

            return lookupDto;
        }
    }
}
