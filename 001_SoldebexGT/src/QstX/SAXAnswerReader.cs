/*
 * Reads stored answers from an XML stream through SAX-style callbacks and files them into a
 * questionnaire's Answers store. Elements must come in order. A "c" selects the component by
 * index, and each following "r" creates an Answer for it and registers it at once. The "v" inside
 * then sets the value type, number format and text on that already stored object. Answers keeps
 * everything in nested dictionaries by container and header, with one list per item index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Soldebex.GT.QstX
{
  internal class SAXAnswerReader : SAXReader
  {
    private Component m_CurrentComponent;
    private Answer m_CurrentAnswer;
    private Reader m_QstReader;
    private readonly Questionnaire m_Qst;
    private readonly Container m_Container;
    private readonly bool m_DoAttachement;
    private readonly int m_ItemIndex;

    /// <summary>
    /// Each "r" needs a "c" before it, and each "v" needs an "r" before it, since both use the
    /// current component or answer.
    /// </summary>
    public override void startElement(string name, SAXReader.Attributes attributes)
    {
      if (name == "c")
      {
        // for example: <c i="0">
        int ix = attributes.GetIntAttribute("i", -1);
        m_CurrentComponent = m_Qst.GetComponent(ix);
        // Cleared so that a "v" can only apply to an answer of the newly selected component.
        m_CurrentAnswer = null;
      }
      else if (name == "r")
      {
        // for example: <r>
        m_CurrentAnswer = new Answer(m_CurrentComponent);
        // Media is loaded only when attachments were requested, the component is an attachment
        // that integrates its answer, and the "a" index is non-negative.
        if (m_DoAttachement && m_CurrentComponent.Typ == ComponentType.attachment && m_CurrentComponent.IntegrateAnswer)
        {
          int attach = attributes.GetIntAttribute("a", -1);
          if (attach >= 0)
          {
            m_CurrentAnswer.Ressource = m_QstReader.ReadAnswerMedia(attach);
          }
        }
        // Stored before its value is known; since the store holds this same Answer reference,
        // later "v" callbacks update the stored entry.
        m_Qst.Answers.Add(m_Container, m_CurrentComponent.Header, m_ItemIndex, m_CurrentAnswer);
      }
      else if (name == "v")
      {
        // for example: <v t="0">
        m_CurrentAnswer.Type = (Answer.ValueType)attributes.GetIntAttribute("t", 2);
        // A missing "t" has already defaulted the value type to 2; for numbers, a missing "f"
        // gives format 1.
        if (m_CurrentAnswer.Type == Answer.ValueType.Number)
        {
          m_CurrentAnswer.Format = (Answer.ValueNumberFormat)attributes.GetIntAttribute("f", 1);
        }
      }
    }

    public override void elementText(string name, string value)
    {
      // for example: <v>toto</v>
      if (name == "v")
      {
        m_CurrentAnswer.Value = value;
      }
    }

    public override void endElement(string name)
    {
    }

    public SAXAnswerReader(Reader AQstReader, System.Xml.XmlReader AReader, Questionnaire AQst, Container AContainer, bool ADoAttachement, int AItemIndex) :
      base(AReader)
    {
      m_QstReader = AQstReader;
      m_Qst       = AQst;
      m_Container = AContainer;
      m_DoAttachement = ADoAttachement;
      m_ItemIndex = AItemIndex;
      // A negative item index is clamped to 0.
      if (m_ItemIndex < 0)
      {
        m_ItemIndex = 0;
      }
    }
  }

  public class Answers
  {
    private readonly Dictionary<Container, Dictionary<String, List<List<Answer>>>> m_AnswersDic = new Dictionary<Container, Dictionary<string, List<List<Answer>>>>();

    public Answers()
    {
    }

    /// <summary>
    /// Item lists must grow in order. An itemIndex equal to the current count appends a new list, a
    /// smaller one reuses the existing list, and a larger one throws. Example: with lists 0 and 1
    /// present, index 2 creates a third list and index 3 throws.
    /// </summary>
    internal void Add(Container cont, String header, int itemIndex, Answer answer)
    {
      Dictionary<String, List<List<Answer>>> answersForOC;
      if (!m_AnswersDic.TryGetValue(cont, out answersForOC))
      {
        answersForOC = new Dictionary<String, List<List<Answer>>>();
        m_AnswersDic.Add(cont, answersForOC);
      }

      List<List<Answer>> answersForOCAndHeader;
      if (!answersForOC.TryGetValue(header, out answersForOCAndHeader))
      {
        answersForOCAndHeader = new List<List<Answer>>();
        answersForOC.Add(header, answersForOCAndHeader);
      }

      List<Answer> lst;
      if (itemIndex == answersForOCAndHeader.Count)
      {
        lst = new List<Answer>();
        answersForOCAndHeader.Add(lst);
      } else if (itemIndex > answersForOCAndHeader.Count)
      {
        throw new EGtException("itemIndex > listList.Count: {0} > {1}  for  (MO, PB, Header) = ({2}, {3}, {4})", 
          itemIndex, answersForOCAndHeader.Count, cont.MOname, cont.PBname, header);
      }
      lst = answersForOCAndHeader[itemIndex];
      lst.Add(answer);
    }

    /// <summary>
    /// Looks up the container with empty group and pattern builder names, which finds stored
    /// entries only if Container compares by those names. Each header must hold exactly one item
    /// list with exactly one answer, or this throws. The result maps each header to that answer.
    /// </summary>
    internal Dictionary<String, Answer> GetRootContainerAnswers()
    {
      Container cont = new Container("", "");
      Dictionary<String, List<List<Answer>>> answersForOCAndPBIsEmpty;
      if (!m_AnswersDic.TryGetValue(cont, out answersForOCAndPBIsEmpty))
      { // this is only a design choice: if the root container is empty, we don't return an empty container
        return null;
      }
      Dictionary<String, Answer> retDic = new Dictionary<string, Answer>();
      foreach (var pair in answersForOCAndPBIsEmpty)
      {
        // for each header:
        // we expect to have only one "list" of answers
        if (pair.Value.Count() != 1)
        {
          throw new EGtException("pair.Value.Count() != 1");
        }
        List<Answer> listOfValues = pair.Value[0];
        // we also expect to have only one Answer in this list
        if (listOfValues.Count() != 1)
        {
          throw new EGtException("list.Count() != 1");
        }
        retDic.Add(pair.Key, listOfValues[0]);
      }
      return retDic;
    }

    /// <summary>
    /// Returns the stored list itself, not a copy, so changes made by the caller show up in this
    /// store; null means the container or the header has no answers.
    /// </summary>
    internal List<List<Answer>> GetAnswersForContainerAndHeader(Container cont, String header)
    {
      List<List<Answer>> retList;
      Dictionary<String, List<List<Answer>>> answersForOCAndHeader;
      if (!m_AnswersDic.TryGetValue(cont, out answersForOCAndHeader))
      { // design choice: empty result
        return null;
      }
      if (!answersForOCAndHeader.TryGetValue(header, out retList))
      { // design choice: empty result
        return null;
      }
      return retList;
    }
  }
}
