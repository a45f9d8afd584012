using System;
using System.Linq;
using MinoVel.Core.Common;
using MinoVel.Core.TemplateTools;
using MinoVel.Entities;
using MinoVel.Entities.Common;
using MinoVel.Entities.Templates;
using MinoVel.Infrastructure.Common;
using MinoVel.Infrastructure.Value;
using MinoVel.Templates;
using Xunit;

namespace MinoVel.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void NodeIsBuiltFromItsTemplateWithLinksInsideTheNewTree()
        {
            var pressureId = Guid.NewGuid();
            var template = new NodeTemplate
            {
                Id = Guid.NewGuid(),
                DisplayName = "Насос",
                TagTemplates = new[] { new TagTemplate("$Pump") },
                PropertyTemplates = new[]
                {
                    new NodePropertyTemplate
                    {
                        Id = pressureId, DisplayName = "Давление", PropertyDataType = EDataType.Double,
                        ValueContainer = ValueContainer.Create(1.5), UpdateValueMode = EUpdateValueMode.Allways,
                        TagTemplates = new[] { new TagTemplate("$Pressure") }
                    }
                },
                TaskTemplates = new[]
                {
                    new NodeTaskTemplate
                    {
                        Id = Guid.NewGuid(), DisplayName = "Авария",
                        AttributeTemplates = new[] { new AttributeTemplate { Id = Guid.NewGuid(), Name = "PropertyLink", StringVal = pressureId.ToString() } }
                    }
                },
                Children = new[] { new NodeTemplateInstance { Id = Guid.NewGuid(), DisplayName = "Двигатель" } }
            };

            var tree = TemplateUpdater.CreateNodes(template);
            Assert.Single(new[] { template, (NodeTemplate)template.Clone() }.Distinct());

            var node = tree.Data;
            Assert.Equal(template.Id, node.TemplateId);
            Assert.Null(node.DisplayName);
            Assert.True(node.HasTag("$Pump"));
            var pressure = Assert.Single(node.Properties);
            Assert.NotEqual(pressureId, pressure.Id);
            Assert.True(pressure.MatchTag("$Pressure"));
            Assert.Equal(1.5, pressure.Value.ValueContainer.GetDouble());
            Assert.Equal(Quality.Default, pressure.Value.Quality);
            Assert.Equal(pressure.Id, Assert.Single(node.Tasks).GetAttrValue<Guid>("PropertyLink"));
            var child = Assert.Single(tree.Children).Data;
            Assert.Equal(node.Id, child.ParentId);
            Assert.Equal("Двигатель", child.DisplayName);
        }

        [Fact]
        public void ChannelMadeFromTheChannelBaseTemplateLinksEachPropertyToItsOwnTemplateProperty()
        {
            var template = new NativeTemplates().GetChannelBaseTemplate();
            var links = TemplateUpdater.CreateNodes(template).Data.Properties.Select(p => p.TemplateId.Value).ToList();

            Assert.Equal(template.PropertyTemplates.Select(p => p.Id).OrderBy(i => i), links.OrderBy(i => i));
            Assert.DoesNotContain(Guid.Empty, links);
        }

        [Fact]
        public void UpdatedNodeKeepsItsOwnNameWhileItsChildFollowsTheTemplate()
        {
            var motor = new NodeTemplateInstance { Id = Guid.NewGuid(), DisplayName = "Двигатель" };
            var template = new NodeTemplate { Id = Guid.NewGuid(), DisplayName = "Насос", Children = new[] { motor } };
            var tree = TemplateUpdater.CreateNodes(template);
            tree.Data.DisplayName = "Pump A";

            template.DisplayName = "Насос 2";
            template.Description = "Центробежный";
            motor.DisplayName = "Мотор";
            TemplateUpdater.UpdateNodes(template, tree);

            Assert.Equal("Pump A", tree.Data.DisplayName);
            Assert.Null(tree.Data.Description);
            Assert.Equal("Мотор", Assert.Single(tree.Children).Data.DisplayName);
        }

        [Fact]
        public void LinkSetByHandOnAFieldWhoseTemplateLinkDoesNotResolveIsKept()
        {
            var field = new NodePresentationPropertyTemplate { Id = Guid.NewGuid(), Name = "link", PropType = EPresPropType.SinglePresLink, LinkedNodeId = Guid.NewGuid(), NodePresentationId = Guid.NewGuid() };
            var template = new NodeTemplate { Id = Guid.NewGuid(), DisplayName = "Насос", PresentationTemplates = new[] { new NodePresentationTemplate { Id = Guid.NewGuid(), DisplayName = "Схема", PresentationProperties = new[] { field } } } };
            var tree = TemplateUpdater.CreateNodes(template);
            var link = Assert.Single(Assert.Single(tree.Data.Presentations).Properties);
            Assert.False(link.IsTemplatedLink);
            Guid nodeId = Guid.NewGuid(), presId = Guid.NewGuid();
            link.LinkedNodeId = nodeId;
            link.NodePresentationId = presId;

            var changes = TemplateUpdater.UpdateNodes(template, tree);

            Assert.Equal(nodeId, link.LinkedNodeId);
            Assert.Equal(presId, link.NodePresentationId);
            Assert.DoesNotContain(changes?.Values.SelectMany(o => o) ?? Enumerable.Empty<DomainOperation>(), o => o.DomainEntity == link);
        }
    }
}
